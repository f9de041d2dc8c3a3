using System;
using System.Collections.Generic;

/// <summary>
/// Maps level numbers 0 to 4 to names; 5 and null are passed to the base lookup alongside the map.
/// </summary>
internal sealed class LevelNames : TypedLookup<int>
{
    private static readonly Lazy<LevelNames> lazyInstance = new Lazy<LevelNames>(() => new LevelNames());

    public static LevelNames Instance => lazyInstance.Value;

    private LevelNames()
        : base(new Dictionary<int, string>
        {
            { 0, StringTable.bi(10201) },
            { 1, StringTable.bi(10221) },
            { 2, StringTable.bi(10211) },
            { 3, StringTable.bi(10236) },
            { 4, StringTable.bi(10049) }
        }, 5, null)
    {
    }
}
