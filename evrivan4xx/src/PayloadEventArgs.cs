using System;

/// <summary>
/// Event data holding a raw payload
/// </summary>
internal sealed class PayloadEventArgs : EventArgs
{
    /// <summary>
    /// The constructor overwrites this empty array, so Payload can still be null if null is passed.
    /// </summary>
    public byte[] Payload = new byte[0];

    public PayloadEventArgs(byte[] payload)
    {
        Payload = payload;
    }
}
