using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

/// <summary>
/// XML document that never resolves external resources
/// </summary>
internal sealed class XmlSettingsDocument : XmlDocument
{
    public XmlElement RootElement
    {
        get { return DocumentElement; }
    }

    public IEnumerable<XmlNode> Children
    {
        // Throws when nothing has been loaded yet, because DocumentElement is then null.
        get { return RootElement.ChildNodes.Cast<XmlNode>(); }
    }

    private XmlSettingsDocument()
    {
    }

    public static XmlSettingsDocument Create(string xml)
    {
        var document = new XmlSettingsDocument();
        document.LoadXml(xml);
        return document;
    }

    public override void Load(string filename)
    {
        // Every load overload clears the resolver before parsing, so the setting cannot be left on
        // between loads.
        XmlResolver = null;
        base.Load(filename);
    }

    public override void Load(Stream inStream)
    {
        XmlResolver = null;
        base.Load(inStream);
    }

    public override void Load(TextReader txtReader)
    {
        XmlResolver = null;
        base.Load(txtReader);
    }

    public override void Load(XmlReader reader)
    {
        XmlResolver = null;
        base.Load(reader);
    }

    public override void LoadXml(string xml)
    {
        XmlResolver = null;
        base.LoadXml(xml);
    }
}
