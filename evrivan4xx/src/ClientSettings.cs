using System.Text;
using System.Xml;

/// <summary>
/// The cache policy of one drive, kept in the drive XML under the element driverSettings, whose
/// child elements keep their own names: IsEnabled turns on the driver's caches and the entry cache,
/// ListingCacheEnabled the folder-listing cache, MemoryCacheEnabled the memory content cache for
/// files of at most MemoryCacheMaxFileMb MB, LoadWholeFiles the whole-file fill of that cache for
/// files of at most WholeFileMaxMb MB; TimeoutSeconds is how long cached metadata counts as fresh
/// and MaxSizeKb the size of the memory content cache.
/// </summary>
internal sealed class ClientSettings
{
    public int TimeoutSeconds;

    public long MaxSizeKb;

    public bool IsEnabled;

    public bool ListingCacheEnabled;

    public bool MemoryCacheEnabled;

    public long MemoryCacheMaxFileMb;

    public bool LoadWholeFiles;

    public long WholeFileMaxMb;

    /// <summary>
    /// The metadata cache is kept in step with changes whenever either of its parts is on.
    /// </summary>
    public bool IsActive
    {
        get { return IsEnabled || ListingCacheEnabled; }
    }

    public string ToXml()
    {
        StringBuilder str = new StringBuilder();

        str.Append("<driverSettings>");
        str.AppendFormat("<{0}>{1}</{0}>", "timeoutSeconds", TimeoutSeconds);
        str.AppendFormat("<{0}>{1}</{0}>", "maxSizeKb", MaxSizeKb);
        str.AppendFormat("<{0}>{1}</{0}>", "isEnabled", IsEnabled);
        str.AppendFormat("<{0}>{1}</{0}>", "allowOverride", ListingCacheEnabled);
        str.AppendFormat("<{0}>{1}</{0}>", "compress", MemoryCacheEnabled);
        str.AppendFormat("<{0}>{1}</{0}>", "maxItems", MemoryCacheMaxFileMb);
        str.AppendFormat("<{0}>{1}</{0}>", "persist", LoadWholeFiles);
        str.AppendFormat("<{0}>{1}</{0}>", "retryCount", WholeFileMaxMb);
        str.Append("</driverSettings>");

        return str.ToString();
    }

    /// <summary>
    /// Every element is required; a missing one throws, as in the drive XML around it.
    /// </summary>
    public static ClientSettings FromXml(string xml)
    {
        XmlElement doc = XmlSettingsDocument.Create(xml).RootElement;

        return new ClientSettings
        {
            TimeoutSeconds = int.Parse(doc["timeoutSeconds"].InnerText),
            MaxSizeKb = long.Parse(doc["maxSizeKb"].InnerText),
            IsEnabled = bool.Parse(doc["isEnabled"].InnerText),
            ListingCacheEnabled = bool.Parse(doc["allowOverride"].InnerText),
            MemoryCacheEnabled = bool.Parse(doc["compress"].InnerText),
            MemoryCacheMaxFileMb = long.Parse(doc["maxItems"].InnerText),
            LoadWholeFiles = bool.Parse(doc["persist"].InnerText),
            WholeFileMaxMb = long.Parse(doc["retryCount"].InnerText)
        };
    }
}
