using System;
using System.Xml;

internal static class XmlNodeExtensions
{
  public static string GetAttributeValue(this XmlNode node, string key, string defaultValue = null)
  {
    // A missing node, attribute set or attribute falls back to the default, then to an empty
    // string, so the result is never null.
    return node?.Attributes?[key]?.InnerText ?? defaultValue ?? string.Empty;
  }

  public static int GetAttributeInt(this XmlNode node, string key, int defaultValue = 0)
  {
    // An absent or non-numeric attribute yields the default, not an exception.
    return node.GetAttributeValue(key).ToIntOrDefault(defaultValue);
  }
  public static long GetAttributeLong(this XmlNode node, string key, long defaultValue = 0L)
  {
    return node.GetAttributeValue(key).ToLongOrDefault(defaultValue);
  }

  public static DateTime? GetAttributeDate(this XmlNode node, string key)
  {
    return node.GetAttributeValue(key).ToNullableDateTime();
  }
}
