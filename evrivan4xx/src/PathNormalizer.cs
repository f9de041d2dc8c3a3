using System.Collections.Generic;

/// <summary>
/// S3 keys and the drive's virtual paths. Keys use Separator ("/") and have no leading or
/// trailing separator; a folder's marker key is its path with one trailing separator.
/// </summary>
internal static class PathNormalizer
{
    public static readonly string Separator = "/";

    public static readonly string VirtualSeparator = "\\";

    public static readonly string AltSeparator = "/";

    public static readonly string UncPrefix = "\\\\";

    /// <summary>
    /// The canonical key of a path: either separator becomes Separator, and separators at both
    /// ends are dropped. "\\a\\b\\" gives "a/b".
    /// </summary>
    public static string Normalize(string p)
    {
        return (p ?? string.Empty).Replace(VirtualSeparator, Separator).Trim(Separator[0]);
    }

    /// <summary>
    /// The folder form of a path: its key with one trailing separator; the root stays empty.
    /// </summary>
    public static string ToFolderKey(string p)
    {
        string key = Normalize(p);
        return key.Length == 0 ? key : key + Separator;
    }

    /// <summary>
    /// Resolves "." and ".." segments and gives the key form. "a\\.\\b\\..\\c" gives "a/c".
    /// </summary>
    public static string ResolveFullPath(string p)
    {
        List<string> segments = new List<string>();
        foreach (string segment in Normalize(p).Split(Separator[0]))
        {
            if (segment.Length == 0 || segment == ".")
            {
                continue;
            }
            if (segment == "..")
            {
                if (segments.Count > 0)
                {
                    segments.RemoveAt(segments.Count - 1);
                }
                continue;
            }
            segments.Add(segment);
        }
        return string.Join(Separator, segments.ToArray());
    }

    /// <summary>
    /// The path p taken under root: "docs" and "\\a.txt" give "docs/a.txt".
    /// </summary>
    public static string RelativeTo(string root, string p)
    {
        if (string.IsNullOrEmpty(root))
        {
            return p;
        }
        return Normalize(root) + Separator + Normalize(p);
    }
}
