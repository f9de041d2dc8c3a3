using System;
using System.Collections.Generic;

internal static class CollectionExtensions
{
    /// <summary>
    /// Runs eagerly. An exception thrown by the action stops the remaining items.
    /// </summary>
    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items)
            action(item);
    }

    public static bool IsNullOrEmpty(this Array array)
    {
        return array == null || array.Length == 0;
    }

    /// <summary>
    /// Host name, followed by the port when it is not the default one
    /// </summary>
    public static string HostWithPort(this Uri uri)
    {
        // Only a non-default port is appended. For example an http URI on port 8080 keeps ":8080"
        // if that is the separator.
        if (!uri.IsDefaultPort)
            return uri.Host + StringTable.bi(9124) + uri.Port.ToString();
        return uri.Host;
    }
}
