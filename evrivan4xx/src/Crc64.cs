internal sealed class Crc64
{
    private static ulong[] table;

    private static ulong CreateTableEntry(int index, ulong polynomial)
    {
        ulong topBit = 9223372036854775808;
        ulong mask = ulong.MaxValue;
        ulong value = (ulong) index;
        value <<= 56;
        for (int bit = 0; bit < 8; bit++)
        {
            if ((value & topBit) != 0)
            {
                value = value << 1 ^ polynomial;
            }
            else
            {
                value <<= 1;
            }
        }

        return value & mask;
    }

    private static ulong UpdateCrc(ulong[] lookup, byte data, ulong crc)
    {
        return lookup[(int) ((crc >> 56 ^ data) & 255)] ^ crc << 8;
    }

    static Crc64()
    {
        table = new ulong[256];
        for (int index = 0; index < 256; index++)
        {
            table[index] = CreateTableEntry(index, 4823603603198064275);
        }
    }

    public static ulong ComputeChecksum(byte[] data, ulong initialValue = 0, ulong finalXor = 0)
    {
        ulong crc = initialValue;
        for (int index = 0; index < data.Length; index++)
        {
            crc = UpdateCrc(table, data[index], crc);
        }

        return crc ^ finalXor;
    }
}
