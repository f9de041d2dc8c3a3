using System.Text;
using System.Xml;

internal sealed class Rule
{
    public Expression Expression;

    public int Level;

    public Rule()
    {
    }

    public static Rule FromXml(XmlNode node)
    {
        Rule rule = new Rule();
        XmlNode xmlNode = node[StringTable.bi(14437)];
        if (xmlNode != null)
        {
            rule.Expression = Expression.FromXml(xmlNode);
        }
        XmlNode xmlNode2 = node[StringTable.bi(13148)];
        if (xmlNode2 != null)
        {
            // Converts the level name to its number through the shared lookup; if the child is
            // absent, Level stays 0.
            rule.Level = LevelNames.Instance[xmlNode2.InnerText];
        }
        return rule;
    }

    /// <summary>
    /// Expression may be null when the rule had no expression child, and then only the level is
    /// written.
    /// </summary>
    public string Render()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.bi(13143));
        if (Expression != null)
        {
            stringBuilder.Append(Expression.Render());
        }
        stringBuilder.AppendFormat(StringTable.bi(13167), LevelNames.Instance[Level]);
        stringBuilder.Append(StringTable.bi(12987));
        return stringBuilder.ToString();
    }
}
