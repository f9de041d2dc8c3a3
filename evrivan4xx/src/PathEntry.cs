/*
 * Specializes PathEntryBase so that both the key and the normalized input go through
 * PathKeyHelper, while null or empty values are returned unchanged.
 */
using System;

internal sealed class PathEntry : PathEntryBase
{
    protected override string ComputeKey()
    {
        if (!String.IsNullOrEmpty(this.binderFolder))
            return PathKeyHelper.ToKey(this.binderFolder);
        return this.binderFolder;
    }

    protected override string NormalizeInput(string value)
    {
        if (!String.IsNullOrEmpty(value))
            return PathKeyHelper.Normalize(value);
        return value;
    }

    public PathEntry(string Name, string binderFolder = null) : base(Name, binderFolder)
    {

    }
}
