/*
 * Holds one service configuration as public Elem and IntSet fields and gives typed views over some
 * of them. Create builds an instance with the fixed default file name passed to the ModelValidator
 * base, then calls load with the given file name, so the fields are filled only after that call.
 * DocumentEventArgs calls Create in its constructor, so its event data carries a document that is
 * already loaded.
 */
using System;
using System.IO;
using System.Linq;

public sealed class ConfigDocument : ModelValidator
{
    private static string configDir
    {
        get
        {
            // Directory under the machine-level ProgramData variable, e.g.
            // C:\ProgramData\EvriVan.
            return Path.Combine(Environment.GetEnvironmentVariable("ProgramData", EnvironmentVariableTarget.Machine), "EvriVan");
        }
    }
    public Elem Setting01;
    public Elem Setting02;
    public Elem Setting03;
    public Elem Setting04;
    public Elem Level;
    public Elem Setting05;
    public Elem Setting06;
    public Elem Setting07;
    public Elem Setting08;
    public Elem Setting09;
    public Elem Setting10;
    public Elem Setting11;
    public Elem Setting12;
    public Elem Setting13;
    public Elem Setting14;
    public Elem Setting15;
    public Elem Mode;
    public Elem Setting16;
    public Elem Setting17;
    public Elem Setting18;
    public Elem Setting19;
    public Elem Setting20;
    public Elem Setting21;
    public Elem Setting22;
    public Elem Profile;
    public Elem Setting23;
    public Elem Setting24;
    public Elem Setting25;
    public Elem Setting26;
    public Elem Setting27;
    public IntSet Setting28;
    public IntSet Setting29;
    public IntSet Setting30;
    public IntSet Setting31;
    public Elem Setting32;
    public IntSet Details;
    public IntSet Setting33;

    /// <summary>
    /// LogLevel, Theme and Culture cast the stored integer straight to and from the enum, so any
    /// integer round-trips, including ones that no enum member names.
    /// </summary>
    public LogSeverity LogLevel
    {
        get
        {
            return (LogSeverity)Level.intValue;
        }
        set
        {
            Level.intValue = (int)value;
        }
    }

    public UiTheme Theme
    {
        get
        {
            return (UiTheme)Mode.intValue;
        }
        set
        {
            Mode.intValue = (int)value;
        }
    }

    public UiCulture Culture
    {
        get
        {
            return (UiCulture)Profile.intValue;
        }
        set
        {
            Profile.intValue = (int)value;
        }
    }

    public string[] Values
    {
        get
        {
            // Null or empty text gives an empty array rather than an array holding one empty
            // entry.
            if (string.IsNullOrEmpty(Details.value))
            {
                return new string[] { };
            }
            else { 
                return Details.value.SplitByString(";");
            }
        }
        set
        {
            // Example: {"a","b"} is stored as "a;b". When IsNullOrEmpty holds, the field becomes
            // string.Empty, which the getter reads back as an empty array.
            Details.value = value.IsNullOrEmpty() ? string.Empty : String.Join(";", value);
        }
    }

    /// <summary>
    /// The default file name is "evrivan serviceconfig.ini": lowercased and concatenated with no
    /// separator.
    /// </summary>
    private ConfigDocument() : base(ConfigKind.Service, string.Concat("EvriVan Service".ToLower(), "config.ini"))
    {
    }
    /// <summary>
    /// Create is the only way to get an instance, because the constructor is private.
    /// </summary>
    public static ConfigDocument Create(string filename)
    {
        ConfigDocument model = new ConfigDocument();
        model.load(filename);
        return model;
    }
}
public class DocumentEventArgs : EventArgs
{
    public ConfigDocument Document;
    public DocumentEventArgs(string filename) {
        Document = ConfigDocument.Create(filename);
    }
}
