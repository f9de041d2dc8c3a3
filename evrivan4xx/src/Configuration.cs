using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

/// <summary>
/// Holds the header expression and the rule list; both default to empty values so Render works
/// before any Load.
/// </summary>
internal sealed class Configuration
{
    public Expression Header = new Expression();

    public Rule[] Rules = new Rule[0];

    public static Configuration Load(string xml)
    {
        XmlElement rootElement = XmlSettingsDocument.Create(xml).RootElement;
        Configuration configuration = new Configuration();
        configuration.Header = ReadHeader(rootElement);
        configuration.Rules = ReadRules(rootElement);
        return configuration;
    }

    private static Expression ReadHeader(XmlNode node)
    {
        // A missing header element yields an empty Expression rather than null, so callers need
        // not check for null.
        if (node[StringTable.bi(14087)] == null)
        {
            return new Expression();
        }
        return Expression.FromXml(node[StringTable.bi(14087)]);
    }

    private static Rule[] ReadRules(XmlNode node)
    {
        if (node[StringTable.bi(14158)] == null)
        {
            return new Rule[0];
        }
        // Only children whose name matches the rule element are read; other nodes such as comments
        // or whitespace are skipped, and document order is kept.
        return node[StringTable.bi(14158)].ChildNodes.Cast<XmlNode>().Where(child => StringTable.bi(13705) == child.Name)
            .Select(child => Rule.FromXml(child))
            .ToArray();
    }

    public string Render()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.bi(13984));
        if (Header != null)
        {
            stringBuilder.Append(StringTable.bi(14054));
            // Writes the header's Text directly, not Header.Render(), so the header's Kind has no
            // effect here.
            stringBuilder.AppendFormat(StringTable.bi(14078), Header.Text);
            stringBuilder.Append(StringTable.bi(13835));
        }
        stringBuilder.Append(StringTable.bi(13828));
        CollectionExtensions.ForEach(Rules, delegate (Rule rule)
        {
            stringBuilder.Append(rule.Render());
        });
        stringBuilder.Append(StringTable.bi(13864));
        stringBuilder.Append(StringTable.bi(13885));
        return stringBuilder.ToString();
    }
}
