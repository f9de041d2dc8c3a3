using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security;

/// <summary>
/// List of drive sessions. Can convert to and from XML
/// </summary>
internal sealed class ItemList : EventArgs
{
    /// <summary>
    /// List of drive sessions
    /// </summary>
    public VirtualDriveSession[] Items;

    /// <summary>
    /// Create new list
    /// </summary>
    public ItemList(VirtualDriveSession[] logs)
    {
        // The array is kept as passed, not copied, so later changes to it show in this list.
        Items = logs;
    }
    /// <summary> Convert the list to XML string </summary>
    public string ToXml()
    {
        var ret = "<LogList>";
        // Each session writes its own XML fragment. An empty array gives an empty LogList element.
        ret += string.Join(null, Items.Select(i => i.ToXml()));
        ret += "</LogList>";
        return ret;
    }
    /// <summary> Create a new list from XML string </summary> <param name="xml"> List xml string </param>
    public static ItemList FromXml(string xml)
    {
        // Every child node of the root becomes one session, so text or comment nodes under the
        // root would also be passed to VirtualDriveSession.FromXml.
        var node = XmlSettingsDocument.Create(xml).Children;
        return new ItemList(node.Select((i)=>VirtualDriveSession.FromXml(i.OuterXml)).ToArray());
    }
}
