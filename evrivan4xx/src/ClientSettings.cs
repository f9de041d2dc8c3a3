using System.Text;
using System.Xml;

/// <summary>
/// The cache policy of one drive, kept in the drive XML under the element driverSettings. The names
/// do not all tell the use: IsEnabled turns on the driver's caches and the entry cache, AllowOverride
/// the folder-listing cache, Compress the memory content cache for files of at most MaxItems MB,
/// Persist the whole-file fill of that cache for files of at most RetryCount MB; TimeoutSeconds is
/// how long cached metadata counts as fresh and MaxSizeKb the size of the memory content cache.
/// </summary>
internal sealed class ClientSettings
{
    public int TimeoutSeconds;

    public long MaxSizeKb;

    public bool IsEnabled;

    public bool AllowOverride;

    public bool Compress;

    public long MaxItems;

    public bool Persist;

    public long RetryCount;

    /// <summary>
    /// The metadata cache is kept in step with changes whenever either of its parts is on.
    /// </summary>
    public bool IsActive
    {
        get { return IsEnabled || AllowOverride; }
    }

    public string ToReport()
    {
        StringBuilder str = new StringBuilder();

        str.Append("<driverSettings>");
        str.AppendFormat("<{0}>{1}</{0}>", "timeoutSeconds", TimeoutSeconds);
        str.AppendFormat("<{0}>{1}</{0}>", "maxSizeKb", MaxSizeKb);
        str.AppendFormat("<{0}>{1}</{0}>", "isEnabled", IsEnabled);
        str.AppendFormat("<{0}>{1}</{0}>", "allowOverride", AllowOverride);
        str.AppendFormat("<{0}>{1}</{0}>", "compress", Compress);
        str.AppendFormat("<{0}>{1}</{0}>", "maxItems", MaxItems);
        str.AppendFormat("<{0}>{1}</{0}>", "persist", Persist);
        str.AppendFormat("<{0}>{1}</{0}>", "retryCount", RetryCount);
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
            AllowOverride = bool.Parse(doc["allowOverride"].InnerText),
            Compress = bool.Parse(doc["compress"].InnerText),
            MaxItems = long.Parse(doc["maxItems"].InnerText),
            Persist = bool.Parse(doc["persist"].InnerText),
            RetryCount = long.Parse(doc["retryCount"].InnerText)
        };
    }
}
