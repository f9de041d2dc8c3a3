using System.Text.RegularExpressions;

/// <summary>
/// A file-name mask: '*' stands for any run of characters, '?' for one character, and every other
/// character for itself, ignoring case. Example: "*.txt" matches "a.TXT" but not "a.txt.bak".
/// </summary>
internal sealed class NameFilter
{
    private readonly Regex pattern;

    public NameFilter(string mask)
    {
        pattern = new Regex("^" + Regex.Escape(mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    public bool IsMatch(string name)
    {
        return pattern.IsMatch(name);
    }
}
