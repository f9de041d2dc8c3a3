using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;

/// <summary>
/// A redirect rule. Source and target are matched case-insensitively by lower-casing both the
/// pattern and the name.
/// </summary>
internal sealed class UrlRedirect
{
    private NameFilter sourceFilter;
    private NameFilter targetFilter;

    /// <summary>
    /// source
    /// </summary>
    public string Source
    {
        get
        {
            return source;
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                source = StringTable.bi(15593);
            }
            else
            {
                source = value;
            }
            // The filter is rebuilt on every assignment, so it always follows the current Source.
            // A null or empty value falls back to a fixed text first.
            sourceFilter = new NameFilter(source.ToLower());
        }
    }

    /// <summary>
    /// Match Name
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public bool MatchesSource(string name)
    {
        // A null name throws here. The pattern was lower-cased in the setter, so both sides are
        // compared in lower case.
        return sourceFilter.IsMatch(name.ToLower());
    }

    /// <summary>
    /// target
    /// </summary>
    public string Target
    {
        get
        {
            return target;
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                target = StringTable.bi(15590);
            }
            else
            {
                target = value;
            }
            // This mirrors Source: the fallback is applied on empty input, and then the filter is
            // rebuilt from the lower-cased target.
            targetFilter = new NameFilter(target.ToLower());
        }
    }

    /// <summary>
    /// Match Name
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    public bool MatchesTarget(string name)
    {
        return targetFilter.IsMatch(name.ToLower());
    }

    /// <summary>
    /// Serialize rule to XML
    /// </summary>
    /// <returns></returns>
    public string ToXml()
    {
        var builder = new StringBuilder();
        builder.Append(StringTable.bi(15372));
        // Enabled is formatted with bool.ToString, which gives "True" or "False". bool.Parse in
        // FromXml accepts that back.
        builder.AppendFormat(StringTable.bi(15378), Enabled);
        // These values are escaped so that characters such as & and < in user text keep the XML
        // well-formed.
        builder.AppendFormat(StringTable.bi(15417), SecurityElement.Escape(Source));
        builder.AppendFormat(StringTable.bi(15430), SecurityElement.Escape(Target));
        builder.AppendFormat(StringTable.bi(15469), SecurityElement.Escape(Mapping.Key));
        builder.AppendFormat(StringTable.bi(15244), SecurityElement.Escape(Mapping.Value));
        builder.Append(StringTable.bi(15275));
        return builder.ToString();
    }

    /// <summary>
    /// Deserialize rule from XML
    /// </summary>
    /// <param name="node">Serialized configuration</param>
    /// <returns>Rule</returns>
    public static UrlRedirect FromXml(XmlNode node)
    {
        // The source, target and mapping elements are required. A missing one throws
        // NullReferenceException.
        var rule = new UrlRedirect
        {
            Source = node[StringTable.bi(15280)].InnerText,
            Target = node[StringTable.bi(15307)].InnerText,
            Mapping = new KeyValuePair<string, string>(node[StringTable.bi(15325)].InnerText, node[StringTable.bi(15346)].InnerText)
        };
        bool absent;
        // The enabled element is optional. When it is absent, `absent` is true and the ||
        // short-circuits, so the parse is skipped and the rule defaults to enabled. When it is
        // present, its text decides.
        if (node[StringTable.bi(15118)] != null)
        {
            absent = false;
        }
        else
        {
            absent = true;
        }
        rule.Enabled = absent || bool.Parse(node[StringTable.bi(15118)].InnerText);
        return rule;
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return EqualsCore((UrlRedirect)obj);
    }

    private bool EqualsCore(UrlRedirect other)
    {
        if (Enabled == other.Enabled)
        {
            if (Source == other.Source)
            {
                if (Target == other.Target)
                {
                    if (Mapping.Key == other.Mapping.Key)
                    {
                        return Mapping.Value == other.Mapping.Value;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Get hash
    /// </summary>
    public override int GetHashCode()
    {
        // This hash covers the same five fields Equals compares, so equal rules hash equally.
        return ((((unchecked(-2128831035 * 16777619) ^ Enabled.GetHashCode()) * 16777619 ^ ((Source != null) ? Source.GetHashCode() : 0)) * 16777619 ^ ((Target != null) ? Target.GetHashCode() : 0)) * 16777619 ^ ((Mapping.Key != null) ? Mapping.Key.GetHashCode() : 0)) * 16777619 ^ ((Mapping.Value != null) ? Mapping.Value.GetHashCode() : 0);
    }

    /// <summary>
    /// Enable rule
    /// </summary>
    public bool Enabled = true;
    /// <summary>
    /// source
    /// </summary>
    private string source = StringTable.bi(15110);
    /// <summary>
    /// target
    /// </summary>
    private string target = StringTable.bi(15110);
    /// <summary>
    /// Mapping key and value
    /// </summary>
    public KeyValuePair<string, string> Mapping = new KeyValuePair<string, string>(string.Empty, string.Empty);
}
