using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;

internal sealed class ContentSizeTask : ClientBase
{
    public RevisionLog Content { get { return _fileHash; } }

    protected override string Name { get { return StringTable.Get(25621); } }

    protected override string Args()
    {
        return StringTable.Get(25642);
    }

    private RevisionLog _fileHash = new RevisionLog();

    public ContentSizeTask(ClientCredentials credentials, StorageOptions options) : base(credentials, options)
    {
    }

    public override void Execute()
    {
        if (IsCancelled)
            return;

        Connect();

        // The previous revision log is replaced only when parsing succeeds. A parse failure leaves
        // the old one in place.
        _fileHash = RevisionLog.FromXml(ReadBody());
        Log(string.Format(StringTable.Get(25653), _fileHash.Revisions.Length));
    }
}
internal sealed class PackageInstallTask : ClientBase
{
    protected override string Args()
    {
        return StringTable.Get(18392) + _filePath + StringTable.Get(17903);
    }

    protected override string Name { get { return string.Empty; } }

    private StatusReport _partHash = new StatusReport();
    public PackageInstallTask(ClientCredentials credentials, StorageOptions options, string serverFilePath, string localFilePath) : base(credentials, options)
    {
        _filePath = serverFilePath;
        _localFilePath = localFilePath;
    }

    public StatusReport Result
    {
        get { return _partHash; }
        private set { _partHash = value; }
    }

    public override void Execute()
    {
        if (IsCancelled)
            return;

        Connect();

        // The two trailing 1 values and true are passed as they stand to CodeTable. Its range and
        // check type then become the status report.
        CodeTable range = new CodeTable(_context, _options, _filePath, _localFilePath, null, 1, 1, true);
        StateValue.Compute(range);
        Result = new StatusReport(range._rangeStart, range._rangeEnd, range._checkType);

        // Status 0, 1 and 2 are logged as outcomes, and -1 is logged together with the report's
        // message.
        if (Result.Status == 0)
            Log(StringTable.Get(17914) + _filePath + StringTable.Get(17673));
        if (1 == Result.Status)
            Log(StringTable.Get(17914) + _filePath + StringTable.Get(17665));
        if (2 == Result.Status)
            Log(StringTable.Get(17708) + _filePath);
        if (-1 == Result.Status)
            Log(StringTable.Get(10618) + _filePath + StringTable.Get(10399) + Result.Message);
    }
}
internal sealed class SyncMode
{
    /// <summary>
    /// When the parsed XML has no mode element, Code stays 2.
    /// </summary>
    public int Code = 2;

    public SyncMode()
    {
    }


    public static SyncMode Parse(string xml)
    {
        XmlElement xmlElement = XmlSettingsDocument.Create(xml).RootElement;
        SyncMode syncMode = new SyncMode();
        if (xmlElement[StringTable.Get(25255)] != null)
            syncMode.Code = FileHashTypes.Types[xmlElement[StringTable.Get(25255)].InnerText];
        return syncMode;
    }
}
internal sealed class ModeUpdateTask : ClientBase
{
    public SyncMode Mode { get { return _fileHashEndPosRsponse; } }

    protected override string Args()
    {
        return StringTable.Get(25231) + _filePath;
    }

    protected override string Name { get { return StringTable.Get(22500); } }

    private SyncMode _fileHashEndPosRsponse = new SyncMode();

    public ModeUpdateTask(ClientCredentials credentials, StorageOptions options, string filePath) : base(credentials, options)
    {
        _filePath = filePath;

        SetVersion(StringTable.Get(22520));
    }

    public override void Execute()
    {
        if (IsCancelled)
            return;

        Connect();

        _fileHashEndPosRsponse = SyncMode.Parse(ReadBody());
        // The parsed code is stored before logging, so the stored mode is updated even if building
        // the log line fails.
        GetHash.SetFileHashEndPos(_filePath, Mode.Code);
        Log(StringTable.Get(22515) + _filePath + StringTable.Get(22329) + FileHashTypes.Types[Mode.Code] + StringTable.Get(22332));
    }
}
internal sealed class FetchTask : ClientBase
{
    public FlowKeys Response
    {
        get { return _openFileReturn; }
        private set { _openFileReturn = value; }
    }

    protected override string Args()
    {
        return StringTable.Get(22334) + _filePath;
    }

    protected override string Name { get { return StringTable.Get(22357); } }

    private FlowKeys _openFileReturn = new FlowKeys();

    public FetchTask(ClientCredentials credentials, StorageOptions options, string filePath) : base(credentials, options)
    {
        _filePath = filePath;

        SetVersion(StringTable.Get(22377));
    }

    public override void Execute()
    {
        if (IsCancelled)
            return;

        Connect();

        bool error = true;
        bool fileNotFound = false;

        try
        {
            Response = FlowKeys.Create(ReadBody());
        }
        catch (WebException exception)
        {
            LogErrorFromWebException(exception);
            // Only the listed status codes are treated as not found. Any other web error clears
            // error, so it falls through to the warning branch.
            if (IsIgnoredHttpStatusCodeType(_statusCode))
                fileNotFound = true;
            else
                error = false;
        }

        // The file is registered even after a web error. Response then keeps its previous value,
        // which is a fresh FlowKeys unless a read has succeeded before.
        TSVFrontDeleteNotifiation.RegisterLocalFile(_filePath, Response.IsOpen);

        if (fileNotFound)
            Log(StringTable.Get(22373) + _filePath + StringTable.Get(20320) + _statusCode + StringTable.Get(20110) + _statusMessage + StringTable.Get(20097));
        else if (error)
            Log(StringTable.Get(20099) + _filePath + StringTable.Get(20168) + (Response.IsOpen ? StringTable.Get(20164) : StringTable.Get(20171)) + StringTable.Get(20097));
        else
            LogWarning(StringTable.Get(20188) + _filePath + StringTable.Get(20168) + _statusCode + StringTable.Get(20110) + _statusMessage + StringTable.Get(20097));
    }

    private bool IsIgnoredHttpStatusCodeType(string type)
    {
        if (type == StringTable.Get(20015) || type == StringTable.Get(19730) || type == StringTable.Get(19768) || type == StringTable.Get(19767))
            return true;

        return false;
    }
}
internal abstract class FileTransferBase : ClientBase
{
    protected ControlFlowF Timer;

    public string Label;
    protected long SampleCount = 1;

    public FileTransferBase(ClientCredentials credentials, StorageOptions options, string filePath, string localFilePath) : base(credentials, options)
    {
        _filePath = filePath;

        _localFilePath = localFilePath;

        Timer = new ControlFlowF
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

        if (_cancel)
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
        } while (!_cancel && attempts < 100);

        Timer.Stop();
    }

    protected byte[] ComputeHash(FileStream stream, long offset)
    {
        // For a zero or negative offset, the fixed EmptyHash is returned without reading the
        // stream.
        if (offset <= 0)
            return EmptyHash;

        return GetHash(new Md5Algorithm(), stream, offset);
    }

    protected HashDigest ComputeVersionedHash(int command, FileStream stream, long offset)
    {
        HashDigest longfileHash = new HashDigest(command, GetHash(HashDigest.CreateAlgorithm(command), stream, offset));
        return longfileHash; 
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
                while (!_cancel && _totalBytesTransferred < offset)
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
                    ((IDisposable)hash).Dispose();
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
