using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Helper for date time formatting
/// </summary>
static class DateTimeExtensions{
    /// <summary>
    /// Convert <see cref="DateTime"/> to universal time string
    /// </summary>
    /// <param name="dt">Date to</param>
    public static string ToUtcString(this DateTime dt){
        // Converts to UTC first. For example 2020-01-02 03:04:05 UTC becomes
        // "2020-01-02+03:04:05Z".
        return dt.ToUniversalTime().ToString(@"yyyy-MM-dd+HH\:mm\:ssZ",System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Convert nullable <see cref="DateTime"/> to universal time string, empty if no value
    /// </summary>
    /// <param name="dt">Date to</param>
    public static string ToUtcStringOrEmpty(this DateTime? dt)
    {
        if (!dt.HasValue)
            return string.Empty;
        return dt.Value.ToUtcString();
    }
}

/// <summary>
/// Collection helper wrapper and extension
/// </summary>
static class DictionaryExtensions{
    /// <summary>
    /// Dictionary getter for generic data
    /// </summary>
    /// <typeparam name="T">Dictionary key type</typeparam>
    /// <typeparam name="Y">Dictionary valur type</typeparam>
    /// <param name="_dict">Dictionary operation object</param>
    /// <param name="key">Key</param>
    /// <param name="_default">If no data at key or value is null, will return this</param>
    public static string GetOrDefault<T,Y>(this Dictionary<T,Y> _dict, T key, string _default){
        if(!_dict.ContainsKey(key))
            return _default;
        // A null value counts as missing. Any other value is returned through ToString.
        if (_dict[key] == null)
            return _default;
        return _dict[key].ToString();
    }

    /// <summary>
    /// Check whether a key exists, comparing key names as strings case insensitive
    /// </summary>
    /// <typeparam name="T">Dictionary key type</typeparam>
    /// <typeparam name="Y">Dictionary value type</typeparam>
    /// <param name="_dict">Dictionary operation object</param>
    /// <param name="_key">The key string</param>
    public static bool ContainsKeyIgnoreCase<T,Y>(this IDictionary<T, Y> _dict, T _key)
    {
        // Keys are compared by their lower-cased ToString text. The first match wins when keys
        // differ only in case.
        var y = _dict.Keys.FirstOrDefault((i) => i.ToString().ToLowerInvariant() == _key.ToString().ToLowerInvariant());
        // A key equal to default(T), such as 0 or null, is reported as missing even when it
        // exists.
        return !Equals(y, default(T));
    }

    /// <summary>
    /// Get value by key, comparing key names as strings case insensitive. Throws if key not found
    /// </summary>
    /// <typeparam name="T">Dictionary key type</typeparam>
    /// <typeparam name="Y">Dictionary value type</typeparam>
    /// <param name="_dict">Dictionary operation object</param>
    /// <param name="_key">The key string</param>
    public static Y GetValueIgnoreCase<T,Y>(this IDictionary<T, Y> _dict, T _key)
    {
        var y = _dict.Keys.FirstOrDefault((i) => i.ToString().ToLowerInvariant() == _key.ToString().ToLowerInvariant());
        // A matched key equal to default(T) is treated as not found and throws.
        if (!Equals(y, default(T)))
            return _dict[y];
        throw new KeyNotFoundException(string.Format(@"The key '{0}' is not found in dictionary", _key));
    }
}
