using System;

/// <summary>
/// Format size in byte to easy for view
/// </summary>
static class SizeFormatter
{
    /// <summary>
    /// Get size as KB
    /// </summary>
    /// <param name="size"> Size in byte to convert to KB </param>
    private static float K(long size)
    {
        // Float division keeps the fraction. For example 1536 bytes gives 1.5.
        return (float) size/(float) sizeK;
    }
    /// <summary>
    /// Get size as MB
    /// </summary>
    /// <param name="size"> Size in byte to convert to MB </param>
    private static float M(long size)
    {
        return (float) size/(float) sizeM;
    }
    /// <summary>
    /// Get size as GB
    /// </summary>
    /// <param name="size"> Size in byte to convert to GB </param>
    private static float G(long size)
    {
        return (float) size/(float) sizeG;
    }
    /// <summary>
    /// Get size as TB
    /// </summary>
    /// <param name="size"> Size in byte to convert to TB </param>
    private static float T(long size)
    {
        return (float) size/(float) sizeT;
    }
    /// <summary>
    /// Format size string
    /// </summary>
    /// <param name="size"> Size in byte to convert to readable string </param>
    /// <param name="exact"> If true, the exact byte count is appended </param>
    public static string FormatSize(long size, bool exact)
    {
        string ret = null;
        // The largest unit that the size reaches is used. For example 1572864 bytes gives "1.5
        // MB".
        if (size>=sizeT)
            ret = string.Format(@"{0:0.0} TB",T(size));
        else
        if (size>=sizeG)
            ret = string.Format(@"{0:0.0} GB", G(size));
        else
        if (size>=sizeM)
            ret = string.Format(@"{0:0.0} MB", M(size));
        else
        if (size>=sizeK)
            ret = string.Format(@"{0:0.0} KB", K(size));
        else return string.Format(@"{0} B", size);
        // Exact mode appends the grouped byte count. For example 1536 gives "1.5 KB (1,536)".
        // Sizes below 1 KB return earlier and never get this suffix.
        return exact ? ret + string.Format(" ({0})", String.Format("{0:#,##0}", size)) : ret;
    }

    static SizeFormatter()
    {
        sizeK = (long)1024;
        // Units are powers of 1024: K is 1024, M is 1048576, G is 1073741824, T is 1099511627776.
        sizeM = sizeK*1024L;
        sizeG = sizeM*1024L;
        sizeT = sizeG*1024L;
    }
    private static readonly long sizeK;
    private static readonly long sizeG;
    private static readonly long sizeM;
    private static readonly long sizeT;
}
