/// <summary>
/// Pairs a local file path with the bucket and key it goes to, built on ChangeEventArgs. The
/// constructor tries to read the file length. Execute runs the base Prepare, marks the object done,
/// opens the source, reads the length again, adds a header resolved from the key, resets progress
/// and then runs the base Execute. Describe gives path, bucket and key, or only the path when
/// ShortDescription is set.
/// </summary>
internal sealed class PageFileInfo : ChangeEventArgs
{
    protected override string Describe()
    {
        if (!this.ShortDescription)
        {
            return StringTable.bi(22009) + this.LocalPath + StringTable.bi(21769) + this.Bucket + StringTable.bi(21774) + this.Key;
        }
        return StringTable.bi(21760) + this.LocalPath;
    }

    public PageFileInfo(ClientCredentials credentials, StorageOptions options, string bucket, string key, string localFile): base(credentials, options, bucket, key)
    {
        this.LocalPath = localFile;
        // A failed length read is ignored here because Execute reads the length again before any
        // work.
        try
        {
            this.ContentLength = PathUtils.GetFileLength(localFile);
        }
        catch
        {
        }
    }

    public override void Execute()
    {
        base.Prepare();
        this.IsDone = true;
        this.OpenSource();
        this.ContentLength = PathUtils.GetFileLength(this.LocalPath);
        this.AddHeader(StringTable.bi(21785), AliasResolver.Resolve(this.Key));
        this.ResetProgress();
        base.Execute();
        // A debug line is written only when the base run was not cancelled.
        if (!this.IsCancelled)
        {
            this.LogDebug(StringTable.bi(21782) + this.LocalPath + StringTable.bi(21821) + this.Bucket + StringTable.bi(21813) + this.Key);
        }
    }

    public override string ToString()
    {
        return StringTable.bi(21815) + this.LocalPath + StringTable.bi(21848) + this.Bucket + StringTable.bi(21850) + this.Key;
    }
}
