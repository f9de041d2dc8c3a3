using System.Security;
using System.Text;
using System.Xml;


internal sealed class ServerProfile
{
    public string ToXml()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append(StringTable.Get(30307));
        // Values are escaped so that special characters in the account name or key keep the XML
        // valid.
        sb.AppendFormat(StringTable.Get(19520), StringTable.Get(19331), SecurityElement.Escape(AccountName));
        sb.AppendFormat(StringTable.Get(19520), StringTable.Get(19335), SecurityElement.Escape(AccountKey));
        sb.AppendFormat(StringTable.Get(19520), StringTable.Get(19353), SecurityElement.Escape(this.Endpoint));
        sb.AppendFormat(StringTable.Get(19520), StringTable.Get(19350), SecurityElement.Escape(this.Region));
        sb.Append(StringTable.Get(19368));

        return sb.ToString();
    }

    public static ServerProfile FromXml(string xml)
    {
        // Each element read here must exist. A missing one makes the indexer return null, and
        // InnerText then throws NullReferenceException.
        XmlElement root = XmlSettingsDocument.Create(xml).RootElement;

        return new ServerProfile()
        {
            AccountName = root[StringTable.Get(19373)].InnerText,
            AccountKey = root[StringTable.Get(19375)].InnerText,
            Endpoint = root[StringTable.Get(19386)].InnerText,
            Region = root[StringTable.Get(19388)].InnerText
        };
    }

    /// <summary>
    /// Fields start as empty strings, so an unset profile serializes empty elements rather than
    /// nulls.
    /// </summary>
    public string AccountName = string.Empty;
    public string AccountKey = string.Empty;
    public string Endpoint = string.Empty;
    public string Region = string.Empty;
}
