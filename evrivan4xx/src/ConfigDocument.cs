using System.Linq;
using System.Security;
using System.Text;

/// <summary>
/// Configuration document made of options and a list of items
/// </summary>
internal sealed class ConfigDocument
{
    public static string RootTag
    {
        get { return StringTable.bi(9739); }
    }

    public ServiceOptions Options = new ServiceOptions();
    public string[] Items = new string[0];

    public string ToXml()
    {
        var builder = new StringBuilder();
        builder.Append(StringTable.bi(9754) + RootTag + StringTable.bi(9756));
        builder.Append(Options.ToXml());
        builder.AppendFormat(StringTable.bi(9758), StringTable.bi(9773),
            string.Join(null, Items.Select(i => string.Format(StringTable.bi(9787), StringTable.bi(9802), SecurityElement.Escape(i)))));
        builder.Append(StringTable.bi(9775) + RootTag + StringTable.bi(9756));
        return builder.ToString();
    }
}
