/// <summary>
/// One page of a listing: its prefix (Title) and the keys and folder prefixes on it.
/// </summary>
internal sealed class FolderListing
{
    public string Title;

    public FileItem[] Items;
}
