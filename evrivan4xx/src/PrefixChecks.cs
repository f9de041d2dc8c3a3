/*
 * Reports whether a value begins with one string-table prefix.
 */
using System;

internal static class PrefixChecks
{
    public static bool HasHiddenPrefix(string value)
    {
        return value.StartsWith(StringTable.bi(1968));
    }
}
