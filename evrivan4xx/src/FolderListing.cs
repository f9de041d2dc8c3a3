/// <summary>
/// One page of a listing: its Prefix and the keys and folder prefixes on it.
/// </summary>
internal sealed class FolderListing
{
    public string Prefix;

    public FileItem[] Items;
}
