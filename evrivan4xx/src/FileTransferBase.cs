using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

internal abstract class FileTransferBase : ClientBase
{
    protected IntervalTimer Timer;

    public string Label;
    protected long SampleCount = 1;

    public FileTransferBase(ClientCredentials credentials, StorageOptions options, string bucket, string key) : base(credentials, options)
    {
        Bucket = bucket;

        Key = key;

        Timer = new IntervalTimer
        {
            Interval = 1000,
            Tick = OnTimerTick
        };
    }

    /// <summary>
    /// The limit is in bytes per second. Zero means unthrottled, and a rate of 64 gives 65536.
    /// </summary>
    protected int ByteLimit
    {
        get
        {
            if (AppConfig.Current.Throttling.Enabled == false)
                return 0;
            else
                return AppConfig.Current.ThrottleRate.Value * 1024;
        }
    }

    /// <summary>
    /// The average is the total bytes divided by the number of timer ticks so far. With a one
    /// second interval, 3000 bytes after the third tick gives 1000 per tick.
    /// </summary>
    protected void UpdateSpeed()
    {
        _totalKbAvgSpeed = _totalBytesTransferred / SampleCount;

        SampleCount++;
    }

    protected void ResetProgress()
    {
        SampleCount = 1;
        _totalBytesTransferred = 0;
        _totalKbAvgSpeed = 0;
    }

    protected void CopyStream(Stream inStream, Stream outStream, bool reset)
    {
        byte[] buffer;
        int bytesRead;
        DateTime start = DateTime.MinValue;
        int attempts;

        if (reset)
            ResetProgress();

        if (IsCancelled)
            return;

        Timer.Start();

        buffer = new byte[32769];
        start = DateTime.Now;
        attempts = 0;

        do
        {
            TimeSpan t0 = (DateTime.Now - start);
            // The throttle rate is pushed to buffered streams only every two seconds or so, so a
            // change to the configured rate takes effect during a running copy.
            if (t0.TotalSeconds > 2)
            {
                if (inStream is BufferedResponseStream)
                    (inStream as BufferedResponseStream).BytesSecond = ByteLimit;

                if (outStream is BufferedResponseStream)
                    (outStream as BufferedResponseStream).BytesSecond = ByteLimit;

                start = DateTime.Now;
            }

            // Each read is capped at 32768 bytes and at what is still owed, so the copy never
            // reads past _totalBytesToTransfer. With 100000 bytes left the reads are 32768, 32768,
            // 32768, then 1696.
            long bytesToRead = (_totalBytesToTransfer - _totalBytesTransferred) > 32768 ? 32768 : (_totalBytesToTransfer - _totalBytesTransferred);

            bytesRead = inStream.Read(buffer, 0, (int)bytesToRead);

            // A read of zero or fewer bytes counts as an attempt. After 100 such reads the loop
            // gives up, so a stalled stream cannot spin forever.
            if (bytesRead <= 0)
                attempts++;
            else
                outStream.Write(buffer, 0, bytesRead);

            _totalBytesTransferred += bytesRead;

            if (_totalBytesTransferred >= _totalBytesToTransfer)
                break;
        } while (!IsCancelled && attempts < 100);

        Timer.Stop();
    }

    protected byte[] ComputeHash(FileStream stream, long offset)
    {
        // For a zero or negative offset, the fixed EmptyHash is returned without reading the
        // stream.
        if (offset <= 0)
            return EmptyHash;

        return GetHash(MD5.Create(), stream, offset);
    }

    protected HashDigest ComputeVersionedHash(int algorithmId, FileStream stream, long offset)
    {
        return new HashDigest(algorithmId, GetHash(HashDigest.CreateAlgorithm(algorithmId), stream, offset));
    }

    private byte[] GetHash(HashAlgorithm hasher, FileStream stream, long offset)
    {
        // When parallel hashing is off, all instances share one static lock, so only one file is
        // hashed at a time across the process.
        if (AppConfig.Current.ParallelHashing.Enabled)
            return GetHashSafe(hasher, stream, offset);

        lock (HashLock)
            return GetHashSafe(hasher, stream, offset);
    }

    private byte[] GetHashSafe(HashAlgorithm hasher, FileStream stream, long offset)
    {
        ResetProgress();

        Timer.Enabled = true;

        byte[] buffer = new byte[1048576];
        int retries = 0;
        try
        {
            HashAlgorithm hash = hasher;
            try
            {
                while (!IsCancelled && _totalBytesTransferred < offset)
                {
                    int r = stream.Read(buffer, 0, 1048576);
                    if (r < 1)
                    {
                        // An empty read is retried up to about a hundred times, with a wait that
                        // grows by 10 ms each time. After that the hash fails with an exception
                        // rather than returning a partial digest.
                        if (retries++ <= 100)
                        {
                            Thread.Sleep(retries * 10);
                            continue;
                        }
                        throw new Exception(StringTable.Get(25300));
                    }

                    _totalBytesTransferred += r;

                    // Every block before the one that reaches offset is fed with TransformBlock,
                    // and that last block is finished with TransformFinalBlock. A block that
                    // crosses offset is hashed whole, so bytes past offset in that block are
                    // included.
                    if (_totalBytesTransferred < offset)
                    {
                        hash.TransformBlock(buffer, 0, r, buffer, 0);
                        continue;
                    }

                    hash.TransformFinalBlock(buffer, 0, r);
                }

                // A zero-length input never reaches TransformFinalBlock in the loop. Finishing on
                // an empty array is what makes Hash readable here.
                if ((offset == 0) || (_totalBytesTransferred == 0))
                    hash.TransformFinalBlock(new byte[0], 0, 0);

                // The digest is cloned before the finally block disposes the algorithm.
                return (byte[])hash.Hash.Clone();
            }
            finally
            {
                if (hash != null)
                    hash.Dispose();
            }
        }
        finally
        {
            // Progress is reset on every exit, including on exceptions, so hash counters never
            // leak into the next copy.
            ResetProgress();

            Timer.Enabled = false;
        }
    }

    public static readonly byte[] EmptyHash =
    {
        212, 29, 140, 217, 143, 0, 178, 4, 233, 128, 9, 152, 236, 248, 66, 126
    };

    protected static object HashLock = new object();

    private void OnTimerTick(object sender, EventArgs e)
    {
        UpdateSpeed();
    }
}
