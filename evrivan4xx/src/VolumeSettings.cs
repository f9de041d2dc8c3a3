/// <summary>
/// Where a drive points inside its account: the bucket and the folder inside it that
/// the drive shows as its root (VirtualRoot, empty for the whole bucket). Serialized writes both as
/// one key path, "bucket" or "bucket/folder/sub", and Parse reads that form back.
/// </summary>
internal sealed class VolumeSettings
{
    public static readonly VolumeSettings Default = new VolumeSettings(string.Empty, string.Empty);

    public readonly string Bucket;

    public readonly string VirtualRoot;

    public VolumeSettings(string bucket, string virtualRoot)
    {
        Bucket = bucket;
        VirtualRoot = virtualRoot;
    }

    public string Serialized
    {
        get { return string.IsNullOrEmpty(VirtualRoot) ? Bucket : Bucket + PathNormalizer.Separator + VirtualRoot; }
    }

    /// <summary>
    /// The text up to the first separator is the bucket; the rest, without outer separators, is the
    /// folder.
    /// </summary>
    public static VolumeSettings Parse(string s)
    {
        int separator = s.IndexOf(PathNormalizer.Separator);
        if (separator < 0)
        {
            return new VolumeSettings(s, string.Empty);
        }
        return new VolumeSettings(s.Substring(0, separator), s.Substring(separator + 1).Trim(PathNormalizer.Separator[0]));
    }
}
