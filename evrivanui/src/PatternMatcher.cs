/*
 * Tests text against two compiled regular expressions whose patterns come from localized strings.
 */
using System.Text.RegularExpressions;

public static class PatternMatcher
{
	public static bool MatchesEitherPattern(string text)
	{
		// The second pattern runs only when the first one fails.
		return PatternMatcher.firstPattern.IsMatch(text) || PatternMatcher.secondPattern.IsMatch(text);
	}

	private static readonly Regex firstPattern = new Regex(LocalizedText.bh(1918), RegexOptions.Compiled);

	private static readonly Regex secondPattern = new Regex(LocalizedText.bh(1564), RegexOptions.Compiled);
}
