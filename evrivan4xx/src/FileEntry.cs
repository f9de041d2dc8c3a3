/*
 * Holds the metadata kept for one storage path: size, timestamps, directory and unavailable flags,
 * and a validity flag; Touch refreshes the cache time and Describe joins three formatted pieces
 * into one text.
 */
using System;

internal sealed class FileEntry
{
    public long Size;
    public bool IsUnavailable;
    public bool IsDirectory;
    public string Path = string.Empty;
    public DateTime LastWriteTime = DateTime.Now;
    public DateTime CachedAt = DateTime.Now;
    public bool IsValid = true;
    public static FileEntry Empty = new FileEntry();

    public void Touch()
    {
        this.CachedAt = DateTime.Now;
    }

    public string Describe()
    {
        return string.Format(StringTable.bi(12890), this.Path, this.Size, this.LastWriteTime)
            + string.Format(StringTable.bi(12684), this.CachedAt, this.IsValid)
            + string.Format(StringTable.bi(12734), this.IsUnavailable, this.IsDirectory);
    }
}
