internal sealed class PageFileInfo : PageOperation
{
    protected override string Describe()
    {
        if (!this.bq)
        {
            return StringTable.bi(22009) + this.xd + StringTable.bi(21769) + this.wy + StringTable.bi(21774) + this.wz;
        }
        return StringTable.bi(21760) + this.xd;
    }

    public PageFileInfo(ClientCredentials a, StorageOptions b, string c, string d, string e): base(a, b, c, d)
    {
        this.xd = e;
        // A failed length read is ignored here because Process reads the length again before any
        // work.
        try
        {
            this.al_ = PathUtils.GetFileLength(e);
        }
        catch
        {
        }
    }

    public override void Process()
    {
        base.at();
        this.wu = true;
        this.ap();
        // The length is re-read so a file that changed since construction is sent at its current
        // size.
        this.al_ = PathUtils.GetFileLength(this.xd);
        this.j(StringTable.bi(21785), AliasResolver.Resolve(this.wz));
        this.a();
        base.Process();
        if (!this.xi)
        {
            this.au(StringTable.bi(21782) + this.xd + StringTable.bi(21821) + this.wy + StringTable.bi(21813) + this.wz);
        }
    }

    public override string ToString()
    {
        return StringTable.bi(21815) + this.xd + StringTable.bi(21848) + this.wy + StringTable.bi(21850) + this.wz;
    }
}
