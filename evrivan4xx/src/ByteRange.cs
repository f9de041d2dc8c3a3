/// <summary>
/// One write of an open handle: Length bytes placed at Offset in the handle's temp file.
/// </summary>
internal sealed class ByteRange
{
    public readonly long Offset;

    public readonly int Length;

    public ByteRange(long offset, int length)
    {
        Offset = offset;
        Length = length;
    }
}
