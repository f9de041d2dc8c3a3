using System.Text;
using System.Xml;

/// <summary>
/// Kind is derived from Text on every assignment through the property, so setting Kind directly can
/// leave the two out of step.
/// </summary>
internal sealed class Expression
{
    public int Kind;

    private string textValue = StringTable.bi(11907);

    public string Text
    {
        get
        {
            return textValue;
        }
        set
        {
            textValue = value;
            UpdateKind(value);
        }
    }

    public Expression()
    {
    }

    public static Expression FromXml(XmlNode node)
    {
        Expression expression = new Expression();
        // The children are read in order and each later one present overwrites the earlier, so the
        // second child wins when both exist.
        XmlNode xmlNode = node[StringTable.bi(11986)];
        if (xmlNode != null)
        {
            expression.Text = xmlNode.InnerText;
        }
        XmlNode xmlNode2 = node[StringTable.bi(11782)];
        if (xmlNode2 != null)
        {
            expression.Text = xmlNode2.InnerText;
        }
        // The third child is a fallback that is read only when neither earlier child gave
        // non-empty text.
        if (string.IsNullOrEmpty(expression.Text))
        {
            XmlNode xmlNode3 = node[StringTable.bi(11805)];
            if (xmlNode3 != null)
            {
                expression.Text = xmlNode3.InnerText;
            }
        }
        return expression;
    }

    /// <summary>
    /// Kind 0 takes the default rendering; kinds 1, 2 and 3 all share the typed rendering.
    /// </summary>
    public string Render()
    {
        if (Kind == 0)
        {
            return RenderDefault();
        }
        return RenderTyped();
    }

    private string RenderDefault()
    {
        string text = null;
        string text2 = null;
        // The default rendering picks one of two wrappers depending on whether Text contains a
        // given substring.
        if (Text.Contains(StringTable.bi(11713)))
        {
            text = StringTable.bi(11740);
            text2 = StringTable.bi(11746) + Text + StringTable.bi(11761);
        }
        else
        {
            text = StringTable.bi(11521);
            text2 = StringTable.bi(11572) + Text + StringTable.bi(10670);
        }
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.bi(10676) + text + StringTable.bi(10712));
        stringBuilder.Append(text2);
        stringBuilder.Append(StringTable.bi(10497));
        return stringBuilder.ToString();
    }

    private string RenderTyped()
    {
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(StringTable.bi(10527));
        stringBuilder.Append(StringTable.bi(10406) + Text + StringTable.bi(10428));
        stringBuilder.Append(StringTable.bi(10264));
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Only an exact, case-sensitive match sets a nonzero kind; any other value, including null,
    /// resets Kind to 0.
    /// </summary>
    private void UpdateKind(string value)
    {
        if (value == StringTable.bi(10285))
        {
            Kind = 1;
        }
        else if (value == StringTable.bi(10362))
        {
            Kind = 2;
        }
        else if (value == StringTable.bi(10154))
        {
            Kind = 3;
        }
        else
        {
            Kind = 0;
        }
    }
}
