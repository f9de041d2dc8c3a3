/*
 * Uploads one chunk of a local file, given by offset and length, into a transfer whose state lives
 * in the FileTransfer2 held in by, which other operations may share and which is locked around
 * every change. The first operation to run Process either requests metadata, optionally with a
 * whole-file hash, or reloads chunk records already known for the label. Each chunk not yet
 * recorded is sent through the base Process. When a change event reports the chunk done, it is
 * recorded, and the operation that completes the set claims the slot and sends the summary in up
 * to three attempts.
 */
using System;
using System.IO;
using System.Threading;

internal sealed class PageSyncOperation : FileJob
{
    /// <summary>
    /// True only while ComputeHash reads the file, so Describe reports hashing instead of the chunk
    /// position.
    /// </summary>
    private bool isHashing;

    protected override string Describe()
    {
        if (this.isHashing)
        {
            return StringTable.bi(21684) + this.LocalPath;
        }
        if (!this.ShortDescription)
        {
            return string.Format(StringTable.bi(21725), new object[]
            {
                this.bw,
                this.bx,
                this.LocalPath,
                this.wy,
                this.wz
            });
        }
        return string.Format(StringTable.bi(21747), this.bw, this.bx, this.LocalPath);
    }

    public PageSyncOperation(ClientCredentials credentials, StorageOptions options, string bucket, string key, string localPath, long offset, long length, long chunkIndex, long chunkCount, long chunkSize) : base(credentials, options, bucket, key)
    {
        this.LocalPath = localPath;
        this.bs = offset;
        this.al_ = length;
        this.bw = chunkIndex;
        this.bx = chunkCount;
        this.bk = chunkSize;
        // OnChanged runs on each notification raised through wq, which is where finished chunks
        // get recorded.
        wq += new System.EventHandler(this.OnChanged);
    }

    public override void Process()
    {
        FileTransfer2 transfer = this.by;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(transfer, ref lockTaken);
            // IsPaused acts as a run-once flag under the lock: the first caller loads the label or
            // the records, then sets it, and later callers skip this step.
            if (!this.by.IsPaused)
            {
                if (string.IsNullOrEmpty(this.by.Label))
                {
                    this.RequestMetadata();
                }
                else
                {
                    CollectionExtensions.ForEach<FileRecord>(this.FetchRecords(), new System.Action<FileRecord>(this.AddRecord));
                }
                this.by.IsPaused = true;
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(transfer);
            }
        }
        if (this.xi)
        {
            return;
        }
        // Index values 4 and 3 end processing before any chunk is sent, through Complete or bc.
        if (this.by.Index == 4)
        {
            this.Complete();
            return;
        }
        if (this.by.Index == 3)
        {
            this.bc();
            return;
        }
        // A label is required from here on; if the metadata request returned none, this throws.
        if (string.IsNullOrEmpty(this.by.Label))
        {
            throw new Exception(StringTable.bi(21532));
        }
        // Chunks already in the transfer, including those reloaded by FetchRecords, are not sent
        // again.
        if (this.by.HasChunk(this.bw, this.al_))
        {
            return;
        }
        this.f(StringTable.bi(21555), this.bw.ToString());
        this.g(StringTable.bi(21582), this.by.Label, this.ww.x == 4);
        this.at();
        base.Process();
        if (!this.xi)
        {
            this.au(string.Format(StringTable.bi(21575), new object[]
            {
                this.bw,
                this.bx,
                this.LocalPath,
                this.wy,
                this.wz
            }));
        }
    }

    private void RequestMetadata()
    {
        // The hash is null when hashing is turned off or failed, and the request is still built
        // with it.
        HashDigest hash = this.ComputeHash();
        if (this.xi)
        {
            // When xi is set after hashing, the transfer's Index takes xa and no request is made.
            this.by.Index = this.xa;
            return;
        }
        MetadataRequest request = new MetadataRequest(this.ww, this.ac_, this.wy, this.wz, this.LocalPath, this.al_, hash)
        {
            wv = this.wv
        };
        request.Process();
        this.by.Label = request.cb;
        this.by.Index = request.xa;
        System.EventHandler handler = this.bv;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
    }

    private HashDigest ComputeHash()
    {
        if (!AppConfig.Current.c.k)
        {
            return null;
        }
        // al_ is widened to the whole file length only while hashing; for example, a 4 MB chunk of
        // a 100 MB file reads 100 MB here and gets 4 MB back in the finally block, so later chunk
        // checks use the chunk length.
        long savedLength = this.al_;
        this.al_ = PathUtils.GetFileLength(this.LocalPath);
        this.isHashing = true;
        try
        {
            FileStream fileStream = PathUtils.CreateReadStream(this.LocalPath);
            try
            {
                return this.e(AppConfig.Current.@as, fileStream, fileStream.Length);
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            // On failure the error is recorded and null is returned, so the metadata request goes
            // ahead without a hash.
            this.ErrorCode = StringTable.bi(21285);
            this.xk = string.Format(StringTable.bi(21300), this.LocalPath, ex);
            this.@as(this.xk);
        }
        finally
        {
            this.isHashing = false;
            this.al_ = savedLength;
        }
        return null;
    }

    private FileRecord[] FetchRecords()
    {
        FetchRequest request = new FetchRequest(this.ww, this.ac_, this.wy, this.wz, this.by.Label);
        if (!StateValue.TryExecute(request))
        {
            this.ErrorCode = request.ErrorCode;
            this.xk = request.xk;
            // An empty array leaves the ForEach in Process with nothing to add.
            return new FileRecord[0];
        }
        return request.a;
    }

    private void OnChanged(object sender, EventArgs e)
    {
        ChangeEventArgs upload = sender as ChangeEventArgs;
        // ae_ only raises bu; without ad_ there is nothing to record.
        if (upload.ae_)
        {
            System.EventHandler handler = this.bu;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            return;
        }
        if (!upload.ad_)
        {
            return;
        }
        FileTransfer2 transfer = this.by;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(transfer, ref lockTaken);
            // Once Slot is nonzero, only the operation whose ai_ claimed it goes on, so one
            // operation alone sends the summary.
            if (this.by.Slot > 0L && this.ai_ != this.by.Slot)
            {
                return;
            }
            this.by.AddChunk(new FileRecord(this.bw, this.al_, upload.be));
            if (!this.by.IsComplete)
            {
                return;
            }
            this.by.Slot = this.ai_;
            this.xa = 0;
            // The && chain stops at the first success, giving at most three attempts; if all three
            // fail, xa becomes 5 and wu and aq are skipped.
            if (!this.TrySend() && !this.TrySend() && !this.TrySend())
            {
                this.xa = 5;
                return;
            }
            this.wu = true;
            this.aq();
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(transfer);
            }
        }
    }

    protected bool TrySend()
    {
        this.au(StringTable.bi(21215) + this.wy + StringTable.bi(21003) + this.wz + StringTable.bi(21019) + this.by.Label + StringTable.bi(21022));
        this.i();
        this.n();
        this.g(StringTable.bi(21008), this.by.Label, this.ww.x == 4);
        try
        {
            // Any exception here becomes a false result with an error code and message rather than
            // leaving the method.
            this.ak(this.by.Summarize());
        }
        catch (Exception ex)
        {
            this.ErrorCode = StringTable.bi(21033);
            this.xk = string.Format(StringTable.bi(21048), this.wy, this.wz, ex);
            this.@as(this.xk);
            return false;
        }
        this.au(StringTable.bi(21114) + this.wy + StringTable.bi(21003) + this.wz);
        this.xa = 6;
        System.EventHandler handler = this.bu;
        if (handler != null)
        {
            handler(this, EventArgs.Empty);
        }
        return true;
    }

    public override void Complete()
    {
        // base.c runs before base.b.
        base.c();
        base.b();
    }

    private void AddRecord(FileRecord record)
    {
        this.by.AddChunk(record);
    }
}
