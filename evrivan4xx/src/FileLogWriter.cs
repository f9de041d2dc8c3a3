/*
 * Writes crash reports to disk and to the application log, and holds small shared helpers: a
 * thread-safe string settings map, a status report rendered as XML, a two-pattern validator and a
 * code-to-message table. Submit first scans the report directory for a file with identical text
 * and writes a new timestamped file only when none exists, then forwards the message to AppLogger
 * either way. Exceptions from either step go to EventLogger, which swallows its own failures.
 * ConfigurableOperation publishes the hash of its configuration into a static field shared by all
 * ServerTask types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

sealed class FileLogWriter : CrashReporter
{
    public static FileLogWriter Instance
    {
        get
        {
            return s_instance.Value;
        }
    }
    /// <summary>
    /// Recomputed on every access: Directory.CreateDirectory returns the existing folder or creates
    /// it, so callers get a usable directory even if it was deleted in between.
    /// </summary>
    DirectoryInfo ReportDirectory
    {
        get
        {
            return Directory.CreateDirectory(Path.Combine(AppLogger.LogDirectory.FullName, StringTable.bi(29650)));
        }
    }
    /// <summary>
    /// Each report gets its own file, named by the format string from the year through the
    /// millisecond of the given time.
    /// </summary>
    string ReportFilePath(DateTime a_cTime)
    {
        return Path.Combine(ReportDirectory.FullName, string.Format(StringTable.bi(29666), a_cTime.Year, a_cTime.Month, a_cTime.Day, a_cTime.Hour, a_cTime.Minute, a_cTime.Second, a_cTime.Millisecond));
    }
    /// <summary>
    /// Reads each stored report in full and compares it with the message by exact, case-sensitive
    /// equality; Any stops at the first match, but with no match every file is read, so the cost
    /// grows with the number of stored reports.
    /// </summary>
    bool isAlreadyLogged(string a_cMessage)
    {
        return (from a_path in ReportDirectory.GetFiles()
                select File.ReadAllText(a_path.FullName) into file_content
                where file_content == a_cMessage
                select file_content).Any();
    }
    protected override void Submit(string a_cMessage)
    {
        try
        {
            // Identical messages are stored once; a repeat still reaches AppLogger below.
            if (!isAlreadyLogged(a_cMessage))
                File.WriteAllText(ReportFilePath(DateTime.Now), a_cMessage);
        }
        catch (Exception ex)
        {
            EventLogger.Log(ex);
        }
        // Kept in its own try so a disk failure above does not stop the message reaching the
        // application log.
        try
        {
            AppLogger.LogError(a_cMessage);
        }
        catch (Exception ex)
        {
            EventLogger.Log(ex);
        }
    }
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode builds the single instance on first access in a
    /// thread-safe way.
    /// </summary>
    static readonly Lazy<FileLogWriter> s_instance = new Lazy<FileLogWriter>(() => new FileLogWriter());
}
static class EventLogger
{
    public static void Log(Exception a_cException)
    {
        WriteEntry(a_cException.ToString());
    }
    public static void WriteEntry(string a_cMessage)
    {
        try
        {
            // If the source cannot be created, the second SourceExists check skips the write, and
            // the empty catch absorbs any other event-log error, so WriteEntry itself never throws
            // to its caller.
            if (!System.Diagnostics.EventLog.SourceExists(SourceName))
                System.Diagnostics.EventLog.CreateEventSource(SourceName, SourceName);

            if (System.Diagnostics.EventLog.SourceExists(SourceName))
                System.Diagnostics.EventLog.WriteEntry(SourceName, a_cMessage, System.Diagnostics.EventLogEntryType.Error);
        }
        catch
        {
        }
    }
    public static readonly string SourceName = StringTable.bi(29444);
}

/// <summary>
/// Base of the tasks addressed to the vendor's server (ConfigurableOperation, StartupTask,
/// PortSettingTask, ActivationTask).
/// </summary>
abstract class ServerTask
{
    /// <summary>
    /// Hash of the configuration given to the last ConfigurableOperation, shared by every task.
    /// </summary>
    public static string ConfigurationHash;
}

sealed class ConfigurableOperation : ServerTask
{
    readonly string configuration;

    public ConfigurableOperation(string a_cConfiguration)
    {
        configuration = a_cConfiguration;
        // The shared hash is set at construction, so the most recently constructed instance
        // defines it for every task type, whether or not that instance is ever used further.
        ServerTask.ConfigurationHash = HashHelper.ComputeHashHex(a_cConfiguration);
    }
}
sealed class StartupTask : ServerTask
{
}
sealed class PortSettingTask : ServerTask
{
    ushort port;
}
sealed class ActivationTask : ServerTask
{
}
static class NetworkInfo
{
    static string[] s_addresses;
    static string[] s_hostNames;
}

static class SettingsCache
{
    static readonly Dictionary<string, string> s_namesMapping = new Dictionary<string, string>();

    /// <summary>
    /// True only when a non-empty value is stored; since SetValue deletes keys for empty values,
    /// this matches the key being present.
    /// </summary>
    public static bool HasValue(string a_cKey)
    {
        return !string.IsNullOrEmpty(GetOrDefault(a_cKey, null));
    }
    public static string GetOrDefault(string a_cKey, string a_cDefaultValue)
    {
        // A null key is treated as the empty-string key, so the dictionary never sees null; for
        // example, after SetValue(null, "x"), GetOrDefault("", "d") returns "x".
        var key = a_cKey ?? string.Empty;
        // Check and read happen under one lock, so a concurrent SetValue cannot remove the entry
        // between them.
        lock (s_namesMapping)
        {
            return s_namesMapping.ContainsKey(key) && !string.IsNullOrEmpty(s_namesMapping[key]) ?
                    s_namesMapping[key] : a_cDefaultValue;
        }
    }
    public static void SetValue(string a_cKey, string a_cValue)
    {
        var key = a_cKey ?? string.Empty;
        lock (s_namesMapping)
        {
            // Storing null or "" deletes the key instead of keeping an empty value, so later reads
            // fall back to the caller's default.
            if (string.IsNullOrEmpty(a_cValue))
            {
                s_namesMapping.Remove(key);
                return;
            }

            if (!s_namesMapping.ContainsKey(key))
                s_namesMapping.Add(key, a_cValue);

            s_namesMapping[key] = a_cValue;
        }
    }
}

/// <summary>
/// Status names of a StatusReport and their codes: the reverse lookup of ResultCodeCatalog, strict,
/// so a name missing from it throws.
/// </summary>
static class StatusCodes
{
    public static readonly ResultCodeCatalog ByName = new ResultCodeCatalog { IsStrict = true, CaseInsensitive = true };
}

sealed class StatusReport
{
    public int Status = -1;
    public string Message = string.Empty;

    public StatusReport() {}
    /// <summary>
    /// Enabling the engine forces status 0 and ignores the name; otherwise the name is looked up in
    /// StatusCodes. Only when the resulting code is -1 is Message filled, joining the status name,
    /// a string-table separator and the given message; any other code leaves Message empty.
    /// </summary>
    public StatusReport(bool a_bEnablingEngine, string a_cStatus, string a_cMessage)
    {
        Status = -1;
        Message = string.Empty;

        if (a_bEnablingEngine)
        {
            Status = 0;
        }
        else
        {
            Status = StatusCodes.ByName[a_cStatus];
        }
        
        if (-1 == Status)
        {
            Message = a_cStatus + StringTable.bi(28632) + a_cMessage;
        }
    }
    /// <summary>
    /// Builds the report from fixed string-table pieces around the numeric status and the message;
    /// SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' in the message into entities, so
    /// "a&lt;b" is written as "a&amp;lt;b" and cannot break the markup.
    /// </summary>
    public string ToXml()
    {
        StringBuilder sbEngineStatus = new StringBuilder();

        sbEngineStatus.Append(StringTable.bi(26885));
        sbEngineStatus.Append(string.Format(StringTable.bi(26902),
                                            StringTable.bi(26928), Status, StringTable.bi(26928)));

        sbEngineStatus.Append(StringTable.bi(26947) + SecurityElement.Escape(Message) + StringTable.bi(26965));

        sbEngineStatus.Append(StringTable.bi(26983));
        return sbEngineStatus.ToString();
    }
}

static class RegexValidator
{
    /// <summary>
    /// A value counts as invalid when either pattern matches anywhere in it; Regex.IsMatch throws
    /// ArgumentNullException for a null value. Both patterns are compiled once, when the class is
    /// first used.
    /// </summary>
    public static bool IsInvalid(string a_cValue)
    {
        return s_firstPattern.IsMatch(a_cValue) || s_secondPattern.IsMatch(a_cValue);
    }
    static readonly Regex s_firstPattern = new Regex(StringTable.bi(29379), RegexOptions.Compiled);
    static readonly Regex s_secondPattern = new Regex(StringTable.bi(29308), RegexOptions.Compiled);
}

sealed class StatusCodeMessages : TypedLookup<int>
{
    public static StatusCodeMessages Instance
    {
        get
        {
            return s_instance.Value;
        }
    }
    /// <summary>
    /// The constructor is private, so Instance is the only way to get the table; codes 0 through 7
    /// each map to one string-table entry, and -1 plus one more entry are handed to the TypedLookup
    /// base.
    /// </summary>
    StatusCodeMessages() : base(new Dictionary<int, string>
    {
        {0, StringTable.bi(29073)}, {1, StringTable.bi(29103)}, {2, StringTable.bi(29095)}, {3, StringTable.bi(29104)},
        {4, StringTable.bi(29129)}, {5, StringTable.bi(29121)}, {6, StringTable.bi(29148)}, {7, StringTable.bi(29140)}
    }, -1, StringTable.bi(29163))
    {
    }
    static readonly Lazy<StatusCodeMessages> s_instance = new Lazy<StatusCodeMessages>(() => new StatusCodeMessages());
}
