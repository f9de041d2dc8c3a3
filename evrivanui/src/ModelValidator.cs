using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

/// <summary>
/// The section of the INI file a settings model is kept in.
/// </summary>
public enum ConfigKind
{
    Service
}

/// <summary>
/// An integer setting: one "Name=value" line.
/// </summary>
public class Elem
{
    public int intValue;
}

/// <summary>
/// A text setting: one "Name=value" line.
/// </summary>
public class IntSet
{
    public string value;
}

/// <summary>
/// INI settings model: every public Elem and IntSet field of the derived class is created here and
/// is one "Name=value" line, named after the field, in the section named after the kind.
/// </summary>
public class ModelValidator
{
    public readonly ConfigKind Kind;

    /// <summary>
    /// fileName is the model's default file name; no caller reads it back, since load and save
    /// are given the path.
    /// </summary>
    protected ModelValidator(ConfigKind kind, string fileName)
    {
        Kind = kind;
        foreach (var field in Fields)
        {
            field.SetValue(this, Activator.CreateInstance(field.FieldType));
        }
    }

    private IEnumerable<FieldInfo> Fields
    {
        get
        {
            return GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(member => member.FieldType == typeof(Elem) || member.FieldType == typeof(IntSet));
        }
    }

    /// <summary>
    /// A missing file leaves every setting at its default (0 or null); lines of other sections,
    /// lines without "=", unknown names and numbers that do not parse are skipped.
    /// </summary>
    public void load(string fileName)
    {
        if (!File.Exists(fileName))
        {
            return;
        }

        var fields = Fields.ToDictionary(field => field.Name, StringComparer.OrdinalIgnoreCase);
        string section = null;
        foreach (var line in File.ReadAllLines(fileName))
        {
            var text = line.Trim();
            if (text.StartsWith("[") && text.EndsWith("]"))
            {
                section = text.Substring(1, text.Length - 2).Trim();
                continue;
            }
            var separator = text.IndexOf('=');
            FieldInfo field;
            if (separator <= 0 || !string.Equals(section, Kind.ToString(), StringComparison.OrdinalIgnoreCase)
                || !fields.TryGetValue(text.Substring(0, separator).Trim(), out field))
            {
                continue;
            }

            var value = text.Substring(separator + 1).Trim();
            var elem = field.GetValue(this) as Elem;
            int number;
            if (elem != null)
            {
                if (int.TryParse(value, out number))
                {
                    elem.intValue = number;
                }
            }
            else
            {
                ((IntSet)field.GetValue(this)).value = value;
            }
        }
    }

    /// <summary>
    /// Writes the section header and every setting after the file's other lines; a null text is
    /// written as empty.
    /// </summary>
    public void save(string fileName)
    {
        // The file is shared with the service's own settings: every line that is not this
        // model's header or one of its settings is kept as it was.
        var header = "[" + Kind + "]";
        var names = new HashSet<string>(Fields.Select(field => field.Name), StringComparer.OrdinalIgnoreCase);
        var lines = !File.Exists(fileName) ? new List<string>() : File.ReadAllLines(fileName).Where(line =>
        {
            var text = line.Trim();
            var separator = text.IndexOf('=');
            return !string.Equals(text, header, StringComparison.OrdinalIgnoreCase)
                && !(separator > 0 && names.Contains(text.Substring(0, separator).Trim()));
        }).ToList();
        lines.Add(header);
        foreach (var field in Fields)
        {
            var elem = field.GetValue(this) as Elem;
            lines.Add(field.Name + "=" + (elem != null ? elem.intValue.ToString() : ((IntSet)field.GetValue(this)).value));
        }
        File.WriteAllLines(fileName, lines);
    }
}

/// <summary>
/// Stored as a number; no member is named in the code.
/// </summary>
public enum LogSeverity
{
}

/// <summary>
/// Stored as a number; no member is named in the code.
/// </summary>
public enum UiTheme
{
}

/// <summary>
/// Stored as a number; no member is named in the code.
/// </summary>
public enum UiCulture
{
}
