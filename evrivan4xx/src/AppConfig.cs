using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// The service-wide settings, read once from "evrivan serviceconfig.ini" in the EvriVan folder
/// under ProgramData.
/// </summary>
internal static class AppConfig
{
    public static readonly AppConfigData Current = AppConfigData.Load();
}

/// <summary>
/// One "Name=value" a line; lines without "=" (a section header, a blank line) and unknown names
/// are skipped, and a name that is absent keeps its default.
/// </summary>
internal sealed class AppConfigData
{
    public const string FileName = "evrivan serviceconfig.ini";

    /// <summary>
    /// EvriVan under the machine-level ProgramData variable; where the machine has none (Mono), under
    /// the process-level one, else under the common application data folder.
    /// </summary>
    public static string ConfigFolder
    {
        get
        {
            var programData = Environment.GetEnvironmentVariable("ProgramData", EnvironmentVariableTarget.Machine)
                ?? Environment.GetEnvironmentVariable("ProgramData")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(programData, "EvriVan");
        }
    }

    /// <summary>Root of the Logs folder.</summary>
    public string TempDirectory;
    public FolderSettings Folders;
    /// <summary>Folder of the drives container and the endpoints file.</summary>
    public string SettingsFolder;

    /// <summary>0 logs every driver callback at Debug level; any other value logs none.</summary>
    public int DriverLogging;
    /// <summary>1 drops Debug entries, 2 keeps Warning and Error, any other value keeps all.</summary>
    public int LogOnlyErrors;
    public BoolSetting LogEnabled;
    public BoolSetting RotateLogs;
    public IntSetting LogMaxAgeDays;

    public BoolSetting Throttling;
    /// <summary>KB per second.</summary>
    public IntSetting ThrottleRate;
    public BoolSetting ParallelHashing;

    /// <summary>Segmented download on.</summary>
    public BoolSetting SegmentedDownload;
    /// <summary>Size in bytes above which a download is segmented.</summary>
    public IntSetting SegmentedDownloadThreshold;

    public static AppConfigData Load()
    {
        var folder = Directory.CreateDirectory(ConfigFolder).FullName;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var file = Path.Combine(folder, FileName);
        if (File.Exists(file))
        {
            foreach (var line in File.ReadAllLines(file))
            {
                var separator = line.IndexOf('=');
                if (separator > 0)
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        return new AppConfigData
        {
            TempDirectory = Read(values, "TempDirectory", folder),
            Folders = new FolderSettings { DataFolder = Read(values, "DataFolder", Path.Combine(folder, "Data")) },
            SettingsFolder = Read(values, "SettingsFolder", folder),
            DriverLogging = int.Parse(Read(values, "DriverLogging", "1")),
            LogOnlyErrors = int.Parse(Read(values, "LogOnlyErrors", "0")),
            LogEnabled = new BoolSetting(bool.Parse(Read(values, "LogEnabled", "true"))),
            RotateLogs = new BoolSetting(bool.Parse(Read(values, "RotateLogs", "true"))),
            LogMaxAgeDays = new IntSetting(int.Parse(Read(values, "LogMaxAgeDays", "30"))),
            Throttling = new BoolSetting(bool.Parse(Read(values, "Throttling", "false"))),
            ThrottleRate = new IntSetting(int.Parse(Read(values, "ThrottleRate", "0"))),
            ParallelHashing = new BoolSetting(bool.Parse(Read(values, "ParallelHashing", "false"))),
            SegmentedDownload = new BoolSetting(bool.Parse(Read(values, "SegmentedDownload", "false"))),
            SegmentedDownloadThreshold = new IntSetting(int.Parse(Read(values, "SegmentedDownloadThreshold", "0"))),
        };
    }

    static string Read(Dictionary<string, string> values, string name, string defaultValue)
    {
        string value;
        return values.TryGetValue(name, out value) ? value : defaultValue;
    }
}

internal sealed class FolderSettings
{
    /// <summary>Root of the per-drive data folders.</summary>
    public string DataFolder;
}

internal sealed class BoolSetting
{
    public readonly bool Value;

    public BoolSetting(bool value)
    {
        Value = value;
    }

    public bool Enabled
    {
        get { return Value; }
    }
}

internal sealed class IntSetting
{
    public readonly int Value;

    public IntSetting(int value)
    {
        Value = value;
    }
}
