using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

static class SettingsFile
{
    private static string Container
    {
        get { return PathUtils.Combine(AppConfig.Current.SettingsFolder, StringTable.bi(10078)); }
    }
    private static string ContainerTmp
    {
        get { return Container + @".tmp"; }
    }
    private static readonly object ThreadSync = new object();
    /// <summary>
    /// Cache of the last loaded or saved entries. Null means the file has not been read yet.
    /// </summary>
    private static VirtualDriveSession[] _logs = null;

    private static string Serialize(VirtualDriveSession[] logs)
    {
        return new ItemList(logs).ToXml();
    }

    public static VirtualDriveSession[] Parse(string xml)
    {
        return ItemList.FromXml(xml).Items;
    }

    /// <summary> Read all entries (From memory or file) </summary>
    public static VirtualDriveSession[] Load()
    {
        try
        {
            // The lock makes the first read and the cache assignment happen once even when several
            // threads load at the same time.
            lock(ThreadSync)
            {
                // The file is read only once. After that the cached array is returned, even if the
                // file changes on disk.
                if (_logs == null)
                    _logs = File.Exists(Container) ? Parse(File.ReadAllText(Container)) : new VirtualDriveSession[0];
                return _logs;
            }
        }
        catch (Exception err)
        {
            // A missing or unreadable file is logged and treated as an empty list, so callers
            // never get an exception from loading.
            AppLogger.LogWarning(string.Format("Error reading logs container. Exception: {0}", err));
            FileLogWriter.Instance.ReportException(err);
        }
        return new VirtualDriveSession[0];
    }
    /// <summary> Write new entries and update the file through a temporary copy </summary>
    /// <param name="logs"></param>
    public static void Save(VirtualDriveSession[] logs)
    {
        // The cache is updated before the file is written, so a failed write still leaves the new
        // entries in memory.
        lock (ThreadSync)
            _logs = logs;
        // Writing to the temporary file first means the real file is replaced only by a complete
        // document.
        File.WriteAllText(ContainerTmp, Serialize(logs));
        File.Copy(ContainerTmp, Container, true);
    }

    public static void Add(VirtualDriveSession log)
    {
        // Load, append and save are not done under one lock, so two callers adding at the same
        // time can lose one entry.
        SettingsFile.Save(SettingsFile.Load().Concat(new []{log}).ToArray());
    }

    public static void Update(VirtualDriveSession log)
    {
        // Entries with the same instanceId are replaced by the given entry.
        SettingsFile.Save(SettingsFile.Load().Select((i) => { if (i.instanceId == log.instanceId) return log; return i; }).ToArray());
    }

    public static void RemoveById(string id)
    {
        // Every entry with this id is dropped. An unknown id rewrites the file unchanged.
        SettingsFile.Save(SettingsFile.Load().Where((i) => i.instanceId != id).ToArray());
    }
}
