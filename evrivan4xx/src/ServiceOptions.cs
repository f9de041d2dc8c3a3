using System.Security;
using System.Text;
using System.Xml;

/// <summary>
/// Service options with conversion to and from XML
/// </summary>
internal sealed class ServiceOptions
{
    public bool IsEnabled;
    public int Priority = -1;
    public string Label = string.Empty;
    public string Note = string.Empty;

    public static string RootElement
    {
        get { return StringTable.bi(9963); }
    }

    public string ToXml()
    {
        var builder = new StringBuilder();
        builder.Append(StringTable.bi(9976) + RootElement + StringTable.bi(9978));
        builder.AppendFormat(StringTable.bi(9980), StringTable.bi(9267), IsEnabled);
        builder.AppendFormat(StringTable.bi(9980), StringTable.bi(9269), Priority);
        // The text fields are escaped before being placed in the XML. The bool and int are written
        // with their ToString output.
        builder.AppendFormat(StringTable.bi(9980), StringTable.bi(9289), SecurityElement.Escape(Label));
        builder.AppendFormat(StringTable.bi(9980), StringTable.bi(9291), SecurityElement.Escape(Note));
        builder.Append(StringTable.bi(9293) + RootElement + StringTable.bi(9978));
        return builder.ToString();
    }

    public static ServiceOptions FromXml(string xml)
    {
        // Elements are read by name. A missing element throws NullReferenceException, and bad
        // values throw from bool.Parse or int.Parse.
        XmlElement element = LoadDocumentElement(xml);
        return new ServiceOptions
        {
            IsEnabled = bool.Parse(element[StringTable.bi(9339)].InnerText),
            Priority = int.Parse(element[StringTable.bi(9341)].InnerText),
            Label = element[StringTable.bi(9343)].InnerText,
            Note = element[StringTable.bi(9329)].InnerText
        };
    }

    internal static XmlElement LoadDocumentElement(string xml)
    {
        var document = new XmlDocument();
        // Clearing the resolver before loading stops external DTDs and entities from being
        // fetched.
        document.XmlResolver = null;
        document.LoadXml(xml);
        return document.DocumentElement;
    }
}
