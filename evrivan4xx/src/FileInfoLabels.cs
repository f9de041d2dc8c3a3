using System.Collections.Generic;
using System.Linq;
using evrivan_lib;

/// <summary>
/// Storage classes and their S3 names.
/// </summary>
internal static class FileInfoLabels
{
    public static readonly Dictionary<StorageClass, string> Names = new Dictionary<StorageClass, string>()
    {
        { StorageClass.STANDARD, "STANDARD" },
        { StorageClass.STANDARD_IA, "STANDARD_IA" },
        { StorageClass.ONEZONE_IA, "ONEZONE_IA" },
        { StorageClass.REDUCED_REDUNDANCY, "REDUCED_REDUNDANCY" },
        { StorageClass.UNKNOWN, "UNKNOWN" }
    };

    /// <summary>
    /// Name to class, strict: an unknown name throws KeyNotFoundException.
    /// </summary>
    public static readonly Dictionary<string, StorageClass> StorageClasses = Names.ToDictionary(n => n.Value, n => n.Key);

    /// <summary>
    /// Both ways, lenient: an unknown class or name gives UNKNOWN.
    /// </summary>
    public static readonly TypedLookup<StorageClass> Lookup = new TypedLookup<StorageClass>(Names, StorageClass.UNKNOWN, "UNKNOWN");

    /// <summary>
    /// True for an archive tier, whose objects cannot be read until restored: any class outside
    /// the online ones named above.
    /// </summary>
    public static bool IsArchived(StorageClass storageClass)
    {
        return !Names.ContainsKey(storageClass);
    }
}
