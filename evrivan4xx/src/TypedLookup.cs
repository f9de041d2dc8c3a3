using System;
using System.Collections.Generic;

/// <summary>
/// Lookup with string values, an optional strict mode and optional case-insensitive reverse lookup.
/// </summary>
internal class TypedLookup<T0> : LookupTable<T0, string>
{
    /// <summary>
    /// Throw exception if key not found in <see cref="Get"/>
    /// </summary>
    public bool IsStrict=false;

    /// <summary>
    /// If <see cref="FindKey"/> will be case insensitive
    /// </summary>
    public bool CaseInsensitive=false;

    public TypedLookup(Dictionary<T0, string> _dictionary, T0 defaultKey, string defaultValue)
        : base(_dictionary, defaultKey, defaultValue)
    {
    }

    public override string Get(T0 _type)
    {
        // Strict mode throws instead of returning the default value.
        if (!Map.ContainsKey(_type) && IsStrict)
            throw new Exception(string.Format(@"Key {0} not defined in map", _type));
        return base.Get(_type);
    }

    public override T0 FindKey(string _t)
    {
        // On the case-sensitive path IsStrict is ignored and the default key is returned.
        if (!CaseInsensitive) return base.FindKey(_t);
        foreach(var k in Map)
            if (k.Value.Equals(_t, StringComparison.InvariantCultureIgnoreCase))
                return k.Key;
        if (IsStrict)
            throw new Exception(@"Key not defined in map " + _t);
        return DefaultKey;
    }
}
