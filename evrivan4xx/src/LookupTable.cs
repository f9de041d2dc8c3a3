using System;
using System.Collections.Generic;

/// <summary>
/// Value to Value and Name to Value mapping
/// </summary>
internal class LookupTable<T0, T1>
{
    /// <summary>
    /// The dictionary is kept by reference, so changes made by the caller show in lookups.
    /// </summary>
    protected readonly Dictionary<T0, T1> Map;
    protected readonly T0 DefaultKey;
    protected readonly T1 DefaultValue;

    /// <summary>
    /// Create a new map
    /// </summary>
    /// <param name="_dictionary">Key to value mapping</param>
    /// <param name="defaultKey">Key returned for unknown value</param>
    /// <param name="defaultValue">Value returned for unknown key</param>
    public LookupTable(System.Collections.Generic.Dictionary<T0, T1> _dictionary, T0 defaultKey, T1 defaultValue)
    {
        Map = _dictionary;
        DefaultKey = defaultKey;
        DefaultValue = defaultValue;
    }

    /// <summary>
    /// Get value by key. If key not exists, return defaut value
    /// </summary>
    /// <param name="_type">Key</param>
    [System.Runtime.CompilerServices.IndexerName(@"d")]
    public T1 this[T0 _type]
    {
        // This indexer and the reverse one below are ambiguous when T0 and T1 are the same type.
        get { return Get(_type); }
    }

    /// <summary>
    /// Get value by key. If key not exists, return defaut value
    /// </summary>
    /// <param name="key">Key</param>
    public virtual T1 Get(T0 key)
    {
        // An unknown key yields DefaultValue and does not throw.
        return Map.ContainsKey(key) ? Map[key] : DefaultValue;
    }
    /// <summary>
    /// Get key by value. If value not exists, return default key
    /// </summary>
    /// <param name="_t">Value</param>
    [System.Runtime.CompilerServices.IndexerName(@"d")]
    public T0 this[T1 _t]
    {
        get { return FindKey(_t); }
    }
    /// <summary>
    /// Get key by value. If value not exists, return default key
    /// </summary>
    /// <param name="_t">Value</param>
    public virtual T0 FindKey(T1 _t)
    {
        // The search is linear and returns the first matching value in dictionary order, so
        // duplicate values map to whichever key is enumerated first.
        foreach(var k in Map)
            if (k.Value.Equals(_t))
                return k.Key;
        return DefaultKey;
    }
}
