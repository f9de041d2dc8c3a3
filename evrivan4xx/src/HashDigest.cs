using System;
using System.Collections.Generic;
using System.Security.Cryptography;

/// <summary>
/// The keys are the same algorithm ids that HashDigest.CreateAlgorithm accepts.
/// </summary>
internal sealed class MessageCatalog : TypedLookup<Int32>
{
    /// <summary>
    /// -1 is the same value HashDigest uses for an unset AlgorithmId.
    /// </summary>
    private MessageCatalog() : base(new Dictionary<Int32, String>
    {
        { 99, StringTable.bi(6340) },
        { 0, StringTable.bi(6360) },
        { 1, StringTable.bi(6367) },
        { 2, StringTable.bi(5778) },
        { 3, StringTable.bi(5806) },
        { 4, StringTable.bi(5796) }
    }, -1, null)
    {
    }

    public static readonly MessageCatalog Instance = new MessageCatalog();
}

internal sealed class HashDigest
{
    public String HexValue
    {
        get
        {
            return HexConverter.ToHexString(Bytes);
        }
    }

    public String Base64Value
    {
        get
        {
            return Convert.ToBase64String(Bytes);
        }
    }

    /// <summary>
    /// Each read returns a new instance, so changing one "empty" digest never affects another.
    /// </summary>
    public static HashDigest Empty
    {
        get
        {
            return new HashDigest();
        }
    }

    public bool IsEmpty()
    {
        return CollectionExtensions.IsNullOrEmpty(Bytes);
    }

    public static bool IsNullOrEmpty(HashDigest digest)
    {
        return digest == null || digest.IsEmpty();
    }

    /// <summary>
    /// -1 matches no case in CreateAlgorithm or HasValidSize.
    /// </summary>
    public int AlgorithmId = -1;
    public byte[] Bytes = new byte[0];

    public HashDigest()
    {
    }

    public HashDigest(int algorithmId, byte[] bytes)
    {
        AlgorithmId = algorithmId;
        // Passing null gives a zero-length array, so Bytes stays non-null for HexValue and
        // MatchesBytes.
        Bytes = bytes ?? new byte[0];
    }

    public static HashDigest FromHex(int algorithmId, String hex)
    {
        // Malformed hex does not throw here; it yields an empty digest that IsEmpty reports.
        return new HashDigest { AlgorithmId = algorithmId, Bytes = HexConverter.FromHexString(hex) };
    }

    public static HashDigest FromBase64(int algorithmId, String base64)
    {
        // Unlike FromHex, invalid Base64 throws FormatException.
        return new HashDigest { AlgorithmId = algorithmId, Bytes = Convert.FromBase64String(base64) };
    }

    public static HashAlgorithm CreateAlgorithm(int algorithmId)
    {
        switch (algorithmId)
        {
            case 0:
                return new Crc32Standard();
            case 1:
                return new Crc32Castagnoli();
            case 2:
                return new Crc64Hash();
            case 3:
                return new SHA1CryptoServiceProvider();
            case 4:
                return new SHA256CryptoServiceProvider();
            case 99:
                return new Konscious.Security.Cryptography.HMACBlake2B(128);
            default:
                // Unknown ids throw instead of returning null, so callers always get a working
                // algorithm.
                throw new ArgumentOutOfRangeException(StringTable.bi(8564), algorithmId, null);
        }
    }

    /// <summary>
    /// The expected length is twice the byte count, since each byte is two hex characters. For
    /// example, CRC32 gives 4 bytes (8 chars) and SHA-256 gives 32 bytes (64 chars). An empty
    /// digest gives an empty HexValue, which fails IsValidHex, so the result is false.
    /// </summary>
    public bool HasValidSize
    {
        get
        {
            switch (AlgorithmId)
            {
                case 0:
                case 1:
                    return HexConverter.IsHexOfLength(HexValue, 8);
                case 2:
                    return HexConverter.IsHexOfLength(HexValue, 16);
                case 3:
                    return HexConverter.IsHexOfLength(HexValue, 40);
                case 4:
                    return HexConverter.IsHexOfLength(HexValue, 64);
                case 99:
                    return HexConverter.IsHexOfLength(HexValue, 32);
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Only the bytes are compared; AlgorithmId is ignored. Two empty digests therefore match.
    /// </summary>
    public bool MatchesBytes(HashDigest other)
    {
        if (other == null || Bytes.Length != other.Bytes.Length)
            return false;

        for (int i = 0; i < Bytes.Length; i++)
        {
            if (Bytes[i] != other.Bytes[i])
                return false;
        }
        return true;
    }

    private static System.Text.Encoding enc = System.Text.Encoding.UTF8;
}
