/*
 * Event data that holds fs items, built from an array, from a single item, or from each child node
 * of an XML string.
 */
using System;
using System.Linq;

public class FsArgs : EventArgs
{
	public FsArgs(fs[] items)
	{
		this.Items = items;
	}

	public FsArgs(fs item) : this(new fs[]
	{
		item
	})
	{
	}

	public string Format()
	{
		// Items are joined with no separator and wrapped between two localized strings.
		return LocalizedText.bh(1929) + string.Join(null, from item in this.Items
		select item.c()) + LocalizedText.bh(2047);
	}

	public static FsArgs FromXml(string xml)
	{
		return new FsArgs((from node in XmlSettingsDocument.Create(xml).Children
		select fs.d(node.OuterXml)).ToArray<fs>());
	}

	public fs[] Items;
}
