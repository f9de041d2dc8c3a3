using System;

internal sealed class Identity
{
    internal static class IdGenerator
    {
        /// <summary>
        /// First eight characters of a new GUID
        /// </summary>
        public static string NewShortId()
        {
            // Eight hex characters of a random GUID. Collisions are far more likely than with a
            // full GUID.
            return Guid.NewGuid().ToString().Substring(0, 8);
        }
    }

    internal static class PrefixTrimmer
    {
        /// <summary>
        /// Remove the first known prefix (case insensitive) from the value
        /// </summary>
        public static string TrimPrefix(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            // Only the first matching prefix is removed, checked in this order. Null and empty
            // input are returned unchanged.
            if (value.StartsWith(StringTable.bi(9804), StringComparison.InvariantCultureIgnoreCase))
                return value.Substring(StringTable.bi(9804).Length);
            if (value.StartsWith(StringTable.bi(9829), StringComparison.InvariantCultureIgnoreCase))
                return value.Substring(StringTable.bi(9829).Length);
            if (value.StartsWith(StringTable.bi(9111), StringComparison.InvariantCultureIgnoreCase))
                return value.Substring(StringTable.bi(9111).Length);
            if (value.StartsWith(StringTable.bi(9133), StringComparison.InvariantCultureIgnoreCase))
                return value.Substring(StringTable.bi(9133).Length);
            return value;
        }
    }
}
