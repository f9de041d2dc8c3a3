using System;
using System.Globalization;

internal enum LogLevel
{
    Debug,
    Information,
    Warning,
    Error
}

/// <summary>
/// One log entry. Its text is its log-file line: a leading space, the time, the level and the
/// message, with each line break of the message written as "&lt;NL&gt;" so the entry stays on one line.
/// </summary>
internal sealed class ListItem
{
    const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

    public readonly DateTime Time;
    public readonly LogLevel Level;
    public readonly string Message;

    public ListItem(LogLevel level, string message)
        : this(DateTime.Now, level, message)
    {
    }

    ListItem(DateTime time, LogLevel level, string message)
    {
        Time = time;
        Level = level;
        Message = message;
    }

    /// <summary>A line that is not an entry (such as a first line cut by a partial read) reads as empty.</summary>
    public bool IsEmpty
    {
        get { return Message == null; }
    }

    public override string ToString()
    {
        var message = (Message ?? string.Empty).Replace("\r\n", "<NL>").Replace("\r", "<NL>").Replace("\n", "<NL>");
        return " " + Time.ToString(TimeFormat, CultureInfo.InvariantCulture) + " " + Level + " " + message;
    }

    /// <summary>Reads a log-file line back, its "&lt;NL&gt;" already turned into line breaks.</summary>
    public static ListItem Parse(string line)
    {
        // " " date " " time " " level " " message
        var parts = line.Split(new[] { ' ' }, 5);
        DateTime time;
        LogLevel level;
        if (parts.Length < 4 || parts[0].Length != 0
            || !DateTime.TryParseExact(parts[1] + " " + parts[2], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time)
            || !Enum.TryParse(parts[3], out level))
            return new ListItem(DateTime.MinValue, LogLevel.Debug, null);
        return new ListItem(time, level, parts.Length == 5 ? parts[4] : string.Empty);
    }
}

internal sealed class ItemListEventArgs : EventArgs
{
    public readonly ListItem[] Items;

    public ItemListEventArgs(ListItem[] items)
    {
        Items = items;
    }
}
