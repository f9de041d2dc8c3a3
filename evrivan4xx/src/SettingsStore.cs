using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Maps drive types to display names. Types not in the map give a null name, and unknown names map
/// back to DriveType.Unknown.
/// </summary>
internal sealed class SettingsStore : TypedLookup<DriveType>
{
    /// <summary>
    /// Lazy builds the single instance on first use, so the string table is read only then.
    /// </summary>
    private static readonly Lazy<SettingsStore> _instance = new Lazy<SettingsStore>(() => new SettingsStore());
    public static SettingsStore Instance { get { return _instance.Value; } }

    private SettingsStore()
        : base(new Dictionary<DriveType, string>
        {
            { DriveType.Removable, StringTable.bi(10259) },
            { DriveType.Network, StringTable.bi(10327) }
        }, DriveType.Unknown, null)
    { }
}
