using System;
using System.IO;

/// <summary>
/// The program's settings document, loaded on first use of Current from the EvriVan folder under
/// ProgramData and written back there by WriteToDisk.
/// </summary>
public sealed class SettingsHolder
{
    public static SettingsHolder Current
    {
        get
        {
            return current.Value;
        }
    }

    private readonly ConfigDocument document;

    /// <summary>
    /// The same file the service reads its settings from.
    /// </summary>
    private static string FilePath
    {
        get
        {
            return Path.Combine(AppConfigData.ConfigFolder, AppConfigData.FileName);
        }
    }

    private SettingsHolder()
    {
        document = ConfigDocument.Create(FilePath);
    }

    /// <summary>
    /// Creates the folder when it is missing, then writes every setting of the document.
    /// </summary>
    public void WriteToDisk()
    {
        Directory.CreateDirectory(AppConfigData.ConfigFolder);
        document.save(FilePath);
    }

    private static readonly Lazy<SettingsHolder> current = new Lazy<SettingsHolder>(() => new SettingsHolder());
}
