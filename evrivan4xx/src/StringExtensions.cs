using System;
using System.Globalization;
using System.Linq;

internal static class StringExtensions
{
  public static bool ContainsAny(this string theString, string[] toMatch)
  {
    return toMatch.Any(theString.Contains);
  }
  public static string[] SplitLines(this string value)
  {
    // Splits on CR and LF separately; RemoveEmptyEntries keeps a CRLF pair from yielding a blank
    // line.
    return value.SplitTrimmed(new[] { '\r', '\n' }, trimLines: false);
  }

  public static string[] SplitSpaces(this string value)
  {
    return value.SplitByChar(' ');
  }

  public static string[] SplitCommas(this string value)
  {
    return value.SplitByChar(',');
  }

  public static string[] SplitColons(this string value)
  {
    return value.SplitByChar(':');
  }


  /// <summary>
  /// Empty pieces are dropped before trimming, so whitespace-only pieces survive as empty strings
  /// when trimming.
  /// </summary>
  public static string[] SplitTrimmed(this string value, char[] delimiter, bool trimLines = true)
  {
    return value.Split(delimiter, StringSplitOptions.RemoveEmptyEntries).Select(line => !trimLines ? line : line.Trim()).ToArray();
  }

  public static string[] SplitByChar(this string value, char delimiter)
  {
    return value.SplitTrimmed(new[] { delimiter });
  }

  public static string[] SplitTrimmedByStrings(this string value, string[] delimiter, bool trimLines = true)
  {
    return value.Split(delimiter, StringSplitOptions.RemoveEmptyEntries).Select(line => !trimLines ? line : line.Trim()).ToArray();
  }

  public static string[] SplitByString(this string value, string delimiter)
  {
    return value.SplitTrimmedByStrings(new[] { delimiter });
  }

  public static bool EqualsIgnoreCase(this string str, string expected)
  {
    return string.Equals(str, expected, StringComparison.OrdinalIgnoreCase);
  }

  public static int ToIntOrDefault(this string text, int defaultValue = 0)
  {
    var value = 0;
    // Invariant culture and Integer style accept "-12" but reject "1,000" and "1.5", which fall
    // back to the default.
    return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
  }

  public static long ToLongOrDefault(this string text, long defaultValue = 0)
  {
    var value = 0L;
    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
  }

  public static DateTime? ToNullableDateTime(this string text)
  {
    if (string.IsNullOrEmpty(text))
    {
      return null;
    }
    DateTime value;
    // RoundtripKind keeps a "Z" or offset suffix; the result is always UTC, and unparsable text
    // gives null rather than an exception.
    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out value) ? value.ToUniversalTime() : (DateTime?)null;
  }
}
