using System;
using System.Xml;

/// <summary>
/// Parsed from a node whose children are each optional; a missing child is logged as a warning and
/// the field keeps its default instead of failing the load.
/// </summary>
internal sealed class FileRecord
{
    public long Offset;

    public DateTime Modified = DateTime.MinValue;

    public string Label;

    public long Length;

    public FileRecord(long offset, long length, string label)
    {
        Offset = offset;
        Label = label;
        Length = length;
    }

    private FileRecord()
    {
    }

    public static FileRecord FromXml(XmlNode node)
    {
        FileRecord fileRecord = new FileRecord();
        if (node[StringTable.bi(14461)] != null)
        {
            // long.Parse throws on empty or non-numeric text, so a present but malformed child
            // aborts the whole record.
            fileRecord.Offset = long.Parse(node[StringTable.bi(14461)].InnerText);
        }
        else
        {
            AppLogger.LogWarning(StringTable.bi(14223));
        }
        if (node[StringTable.bi(14270)] != null)
        {
            // Parsed with the current culture; if the child is absent, Modified stays
            // DateTime.MinValue.
            fileRecord.Modified = DateTime.Parse(node[StringTable.bi(14270)].InnerText);
        }
        else
        {
            AppLogger.LogWarning(StringTable.bi(14294));
        }
        if (node[StringTable.bi(14188)] != null)
        {
            fileRecord.Label = node[StringTable.bi(14188)].InnerText;
        }
        else
        {
            AppLogger.LogWarning(StringTable.bi(14177));
        }
        if (node[StringTable.bi(13978)] != null)
        {
            fileRecord.Length = long.Parse(node[StringTable.bi(13978)].InnerText);
        }
        else
        {
            AppLogger.LogWarning(StringTable.bi(13904));
        }
        return fileRecord;
    }
}
