using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

/// <summary>
/// Loads configuration entries once per process and caches them. Later changes to the file are not
/// seen.
/// </summary>
internal static class EntryStore
{
    private static string ConfigPath
    {
        get
        {
            return PathUtils.Combine(AppConfig.Current.SettingsFolder, StringTable.bi(11683));
        }
    }

    /// <summary>
    /// Deserialization of XML entries
    /// </summary>
    /// <param name="xml">Serialized configuration</param>
    /// <returns>Configuration entries</returns>
    public static ConfigEntry[] ParseEntries(string xml)
    {
        IEnumerable<XmlNode> nodes = XmlSettingsDocument.Create(xml).Children;
        // Any malformed entry throws from FromXml and aborts the whole parse. No partial array is
        // returned.
        return nodes.Select(node => ConfigEntry.FromXml(node)).ToArray();
    }

    /// <summary>
    /// get entries from config file
    /// </summary>
    /// <returns></returns>
    public static ConfigEntry[] LoadEntries()
    {
        object lockObject = syncRoot;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(lockObject, ref lockTaken);
            // The first call fixes the result. A missing file caches an empty array, and a file
            // created later is not read.
            if (entries == null)
            {
                if (File.Exists(ConfigPath))
                {
                    // If parsing throws, entries stays null, so the next call tries again.
                    entries = ParseEntries(File.ReadAllText(ConfigPath));
                }
                else
                {
                    entries = new ConfigEntry[0];
                }
            }
            return entries;
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(lockObject);
            }
        }
    }

    /// <summary>
    /// lock
    /// </summary>
    private static readonly object syncRoot = new object();
    /// <summary>
    /// saved entries
    /// </summary>
    private static ConfigEntry[] entries = null;
}
