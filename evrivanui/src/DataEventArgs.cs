/*
 * Event arguments that hand a byte array payload to event handlers.
 */
using System;

public class DataEventArgs : EventArgs
{
    public byte[] Data = new byte[0];

    public DataEventArgs(byte[] data)
    {
        Data = data;
    }
}
