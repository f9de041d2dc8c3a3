/*
 * Checks text for two localized prefixes and extracts a date that sits between two markers.
 */
using System;

public static class TimestampParser
{
	public static bool HasFirstPrefix(string text)
	{
		return text.StartsWith(LocalizedText.bh(1853));
	}

	public static bool HasSecondPrefix(string text)
	{
		return text.StartsWith(LocalizedText.bh(1830));
	}

	public static DateTime ParseTimestamp(string text)
	{
		int start = text.IndexOf(LocalizedText.bh(1870));
		if (start < 0)
		{
			// A missing marker gives DateTime.MinValue rather than an exception.
			return DateTime.MinValue;
		}
		// Moves 13 characters past the start of the first marker, so the end marker is searched
		// for only after that point.
		start += 13;
		int end = text.IndexOf(LocalizedText.bh(1912), start);
		if (end < 0)
		{
			return DateTime.MinValue;
		}
		return DateTime.Parse(text.Substring(start, end - start));
	}
}
