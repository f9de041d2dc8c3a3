using System;

internal sealed class FileEntry
{
    public long Size;
    public bool IsReadOnly;
    public bool IsDirectory;
    public string Path = string.Empty;
    /// <summary>
    /// Both timestamps default to construction time, so entries built without them report "now".
    /// </summary>
    public DateTime Created = DateTime.Now;
    public DateTime Modified = DateTime.Now;
    public bool IsValid = true;
    /// <summary>
    /// This instance is shared and mutable, so changing its fields affects every user of it.
    /// </summary>
    public static FileEntry Empty = new FileEntry();

    public void Touch()
    {
        this.Modified = DateTime.Now;
    }

    public string Describe()
    {
        return string.Format(StringTable.bi(12890), this.Path, this.Size, this.Created)
            + string.Format(StringTable.bi(12684), this.Modified, this.IsValid)
            + string.Format(StringTable.bi(12734), this.IsReadOnly, this.IsDirectory);
    }
}
