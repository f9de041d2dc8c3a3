using System;
using System.Linq;
using System.Text;

internal sealed class ReportItemListEventArgs : EventArgs
{
    public string Name;
    public ReportItem[] Items;

    public ReportItemListEventArgs(string name, ReportItem[] items)
    {
        Name = name;
        this.Items = items;
    }

    public string ToXml()
    {
        StringBuilder jsonObj = new StringBuilder();
        jsonObj.Append(@"""" + parentPathString + @""":[");
        jsonObj.AppendFormat(@"""{0}"":""{1}"",", nameString, Name);
        jsonObj.Append(@"""" + filesToFolderString + @""":[");
        jsonObj.Append(string.Join(null, Items.Select(o => o.ToXml())));
        jsonObj.Append(@"]}" + filesToFolderString + @""":[");
        jsonObj.Append(@"]}" + parentPathString + @""":[");
        return jsonObj.ToString();
    }

    private static readonly string parentPathString = @"""parentPath";
    private static readonly string nameString = @"""name""";
    private static readonly string filesToFolderString = "foldersToBeCreated";
    private ReportItemListEventArgs()
    {

    }
}
