using System;
using System.Collections.Generic;

/// <summary>
/// Value to Value and Name to Value mapping
/// </summary>
internal class LookupTable<TKey, TValue>
{
    /// <summary>
    /// The dictionary is kept by reference, so changes made by the caller show in lookups.
    /// </summary>
    protected readonly Dictionary<TKey, TValue> Map;
    protected readonly TKey DefaultKey;
    protected readonly TValue DefaultValue;

    /// <summary>
    /// Create a new map
    /// </summary>
    /// <param name="dictionary">Key to value mapping</param>
    /// <param name="defaultKey">Key returned for unknown value</param>
    /// <param name="defaultValue">Value returned for unknown key</param>
    public LookupTable(System.Collections.Generic.Dictionary<TKey, TValue> dictionary, TKey defaultKey, TValue defaultValue)
    {
        Map = dictionary;
        DefaultKey = defaultKey;
        DefaultValue = defaultValue;
    }

    /// <summary>
    /// Get value by key. If key not exists, return defaut value
    /// </summary>
    /// <param name="key">Key</param>
    [System.Runtime.CompilerServices.IndexerName(@"d")]
    public TValue this[TKey key]
    {
        // This indexer and the reverse one below are ambiguous when TKey and TValue are the same type.
        get { return Get(key); }
    }

    /// <summary>
    /// Get value by key. If key not exists, return defaut value
    /// </summary>
    /// <param name="key">Key</param>
    public virtual TValue Get(TKey key)
    {
        // An unknown key yields DefaultValue and does not throw.
        return Map.ContainsKey(key) ? Map[key] : DefaultValue;
    }
    /// <summary>
    /// Get key by value. If value not exists, return default key
    /// </summary>
    /// <param name="value">Value</param>
    [System.Runtime.CompilerServices.IndexerName(@"d")]
    public TKey this[TValue value]
    {
        get { return FindKey(value); }
    }
    /// <summary>
    /// Get key by value. If value not exists, return default key
    /// </summary>
    /// <param name="value">Value</param>
    public virtual TKey FindKey(TValue value)
    {
        // The search is linear and returns the first matching value in dictionary order, so
        // duplicate values map to whichever key is enumerated first.
        foreach(var k in Map)
            if (k.Value.Equals(value))
                return k.Key;
        return DefaultKey;
    }
}
