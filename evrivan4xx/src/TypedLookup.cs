using System;
using System.Collections.Generic;

/// <summary>
/// Lookup with string values, an optional strict mode and optional case-insensitive reverse lookup.
/// </summary>
internal class TypedLookup<TKey> : LookupTable<TKey, string>
{
    /// <summary>
    /// Throw exception if key not found in <see cref="Get"/>
    /// </summary>
    public bool IsStrict=false;

    /// <summary>
    /// If <see cref="FindKey"/> will be case insensitive
    /// </summary>
    public bool CaseInsensitive=false;

    public TypedLookup(Dictionary<TKey, string> dictionary, TKey defaultKey, string defaultValue)
        : base(dictionary, defaultKey, defaultValue)
    {
    }

    public override string Get(TKey key)
    {
        // Strict mode throws instead of returning the default value.
        if (!Map.ContainsKey(key) && IsStrict)
            throw new Exception(string.Format(@"Key {0} not defined in map", key));
        return base.Get(key);
    }

    public override TKey FindKey(string value)
    {
        // On the case-sensitive path IsStrict is ignored and the default key is returned.
        if (!CaseInsensitive) return base.FindKey(value);
        foreach(var k in Map)
            if (k.Value.Equals(value, StringComparison.InvariantCultureIgnoreCase))
                return k.Key;
        if (IsStrict)
            throw new Exception(@"Key not defined in map " + value);
        return DefaultKey;
    }
}
