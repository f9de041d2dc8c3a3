using System;
using System.Reflection;
using System.Security.Cryptography;

/// <summary>
/// 64-bit CRC that processes bits least-significant first. The register starts as all ones and is
/// inverted at the end.
/// </summary>
internal sealed class Crc64Hash : HashAlgorithm
{
    private static readonly ulong[] crc64Table;

    private ulong crc64;

    static Crc64Hash()
    {
        // prepare Crc64 table values
        ulong poly = 0x9A6C9329AC4BC9B5;
        crc64Table = new ulong[256];
        ulong temp = 0;

        for (uint i = 0; i < 256; ++i)
        {
            temp = i;
            // Eight shifts per entry precompute the effect of one whole byte. HashCore can then
            // fold each input byte with a single lookup.
            for (int j = 8; j > 0; --j)
            {
                if ((temp & 1) == 1)
                    temp = (temp >> 1) ^ poly;
                else
                    temp >>= 1;
            }
            crc64Table[i] = temp;
        }
    }

    public Crc64Hash()
    {
        HashSizeValue = 64;
        Initialize();
    }

    public override void Initialize()
    {
        // The all-ones start makes leading zero bytes change the result. Every new hash must reset
        // the register here.
        crc64 = System.UInt64.MaxValue;
    }

    protected override void HashCore(byte[] Input, int offset, int count)
    {
        for (int i = offset; i < offset + count; ++i)
        {
            byte tempByte = Input[i];
            // The table index is the low byte of the register XORed with the input byte, so it
            // always falls in 0..255.
            var tempInt = (byte)crc64 ^ (tempByte & 0x00000000000000FF);
            crc64 = (ulong)crc64Table[tempInt] ^ crc64 >> 8;
        }
    }

    protected override byte[] HashFinal()
    {
        byte[] hash = null;
        // This final inversion pairs with the all-ones start in Initialize.
        var crc64 = this.crc64 ^ ulong.MaxValue;

        // The bytes are written most significant first (big-endian), so the hex form reads as the
        // 64-bit value printed left to right.
        hash = new byte[8];
        hash[0] = (byte)((crc64 >> 56) & 0xFF);
        hash[1] = (byte)((crc64 >> 48) & 0xFF);
        hash[2] = (byte)((crc64 >> 40) & 0xFF);
        hash[3] = (byte)((crc64 >> 32) & 0xFF);
        hash[4] = (byte)((crc64 >> 24) & 0xFF);
        hash[5] = (byte)((crc64 >> 16) & 0xFF);
        hash[6] = (byte)((crc64 >> 8) & 0xFF);
        hash[7] = (byte)((crc64 >> 0) & 0xFF);

        HashValue = hash;

        return hash;
    }
}
