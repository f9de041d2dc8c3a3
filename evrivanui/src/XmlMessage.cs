/*
 * Builds and parses an XML message made of a ServiceOptions header followed by a container of
 * string items, all wrapped in the RootTag element. Items are escaped on the way out and read back
 * through InnerText, which returns the unescaped text.
 */
using System;
using System.Linq;
using System.Xml;
using System.Security;

using evrivan_lib;

internal class XmlMessage
{
    public ServiceOptions Header = new ServiceOptions();
    public String[] Items = new String[0];

    public String ToXml()
    {
        var builder = new System.Text.StringBuilder();

        // XML header.
        builder.Append(LocalizedText.bh(55519) + RootTag + LocalizedText.bh(55517));

        builder.Append(Header.ToXml());

        // Item elements are concatenated with no separator; an empty Items array passes an empty
        // string as the second format argument.
        builder.AppendFormat(LocalizedText.bh(55507), LocalizedText.bh(55500), String.Join(null, Items.Select(item => String.Format(LocalizedText.bh(55493), LocalizedText.bh(56243), SecurityElement.Escape(item)))));

        // XML footer.
        builder.Append(LocalizedText.bh(55490) + RootTag + LocalizedText.bh(55517));

        return builder.ToString();
    }

    public static XmlMessage FromXml(String xml)
    {
        var root = XmlSettingsDocument.Create(xml).RootElement;
        // The header is rebuilt from the full outer XML of the element named by
        // ServiceOptions.RootElement.
        var message = new XmlMessage
        {
            Header = ServiceOptions.FromXml(root[ServiceOptions.RootElement].OuterXml),
        };

        // Only child nodes whose name equals the item tag are kept, so nodes with any other name
        // inside the container are dropped.
        message.Items = root[LocalizedText.bh(55495)].ChildNodes.Cast<XmlNode>().Where(node => LocalizedText.bh(56266) == node.Name).Select(node => node.InnerText).ToArray();

        return message;
    }

    public static string RootTag
    {
        get { return LocalizedText.bh(55470); }
    }
}
