using System;
using System.Collections.Generic;

/// <summary>
/// Only codes 2 and 4 have names; -1 is passed to the base lookup along with the map.
/// </summary>
internal sealed class ErrorNames : TypedLookup<int>
{
    private static readonly Lazy<ErrorNames> lazyInstance = new Lazy<ErrorNames>(() => new ErrorNames());

    public static ErrorNames Instance => lazyInstance.Value;

    private ErrorNames()
        : base(new Dictionary<int, string>
        {
            { 2, StringTable.bi(12802) },
            { 4, StringTable.bi(12818) }
        }, -1, null)
    {
    }
}
