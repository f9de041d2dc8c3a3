using System;

/// <summary>
/// One key, or with IsPlaceholder one folder prefix, of a listing page.
/// </summary>
internal sealed class FileItem
{
    public string Name;

    public long Size;

    public DateTime Modified;

    public evrivan_lib.StorageClass Class;

    public bool IsPlaceholder;

    /// <summary>
    /// The name after prefix; the whole name when it does not start with prefix.
    /// </summary>
    public string RelativeTo(string prefix)
    {
        if (!string.IsNullOrEmpty(prefix) && Name.StartsWith(prefix, StringComparison.Ordinal))
        {
            return Name.Substring(prefix.Length);
        }
        return Name;
    }
}
