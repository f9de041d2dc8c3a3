/*
 * Defines four request tasks built on ClientBase, plus the SyncMode result type. Each task's
 * Execute returns early when IsCancelled is set and then calls Connect. Most tasks then parse the
 * text from ReadBody into a result object that a property exposes. PackageInstallTask instead
 * takes its result from a CodeTable run through StateValue.Compute. Constructors copy paths into
 * the inherited _filePath, and some call SetVersion before any request runs. Results are logged,
 * and two tasks also pass theirs on, to GetHash and to TSVFrontDeleteNotifiation.
 */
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

    /// <summary>
    /// Starts as an empty RevisionLog, so Content is never null even if Execute is cancelled or
    /// never runs.
    /// </summary>
    private RevisionLog _fileHash = new RevisionLog();

    public ContentSizeTask(ClientCredentials credentials, StorageOptions options) : base(credentials, options)
    {
    }

    public override void Execute()
    {
        if (IsCancelled)
            return;

        Connect();

        // Replaces the whole log with the parsed body, and the log line then reports how many
        // revisions it holds.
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
    /// <summary>
    /// Keeps the server path in the inherited _filePath, which Args uses, and the local path
    /// separately for the CodeTable.
    /// </summary>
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

        // Built from the connected context with the server and local paths; StateValue.Compute
        // then fills in the range fields read on the next line.
        CodeTable range = new CodeTable(_context, _options, _filePath, _localFilePath, null, 1, 1, true);
        StateValue.Compute(range);
        Result = new StatusReport(range._rangeStart, range._rangeEnd, range._checkType);

        // Only the status values 0, 1, 2 and -1 produce a log line. Any other value is stored in
        // Result but logged nowhere, and only -1 adds Result.Message.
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
    /// Kept as 2 when Parse finds no matching child element under the root.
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
        // Records the parsed code for this path before logging. The log maps the code back to its
        // text through the same FileHashTypes.Types table.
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

        // error stays true only when the body was read and parsed. A caught WebException either
        // marks the file as not found (ignored status) or clears error so that a warning is
        // logged.
        bool error = true;
        bool fileNotFound = false;

        try
        {
            Response = FlowKeys.Create(ReadBody());
        }
        catch (WebException exception)
        {
            LogErrorFromWebException(exception);
            if (IsIgnoredHttpStatusCodeType(_statusCode))
                fileNotFound = true;
            else
                error = false;
        }

        // Runs on every path. After a caught exception, Response keeps its earlier value, which
        // starts as a new FlowKeys, so IsOpen is still readable.
        TSVFrontDeleteNotifiation.RegisterLocalFile(_filePath, Response.IsOpen);

        if (fileNotFound)
            Log(StringTable.Get(22373) + _filePath + StringTable.Get(20320) + _statusCode + StringTable.Get(20110) + _statusMessage + StringTable.Get(20097));
        else if (error)
            Log(StringTable.Get(20099) + _filePath + StringTable.Get(20168) + (Response.IsOpen ? StringTable.Get(20164) : StringTable.Get(20171)) + StringTable.Get(20097));
        else
            LogWarning(StringTable.Get(20188) + _filePath + StringTable.Get(20168) + _statusCode + StringTable.Get(20110) + _statusMessage + StringTable.Get(20097));
    }

    /// <summary>
    /// Compares the status code text against four fixed table strings, and only an exact match
    /// counts as ignored.
    /// </summary>
    private bool IsIgnoredHttpStatusCodeType(string type)
    {
        if (type == StringTable.Get(20015) || type == StringTable.Get(19730) || type == StringTable.Get(19768) || type == StringTable.Get(19767))
            return true;

        return false;
    }
}
