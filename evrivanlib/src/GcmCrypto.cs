/// <summary>
/// Encrypts and decrypts strings under a password with AES-256 in Galois/Counter Mode, built by
/// hand from single-block AES encryptions. Encrypt draws a random 16-byte salt and a random 16-byte
/// IV and derives a 32-byte key from the password and salt with PBKDF2. It then runs GcmEncrypt
/// with the salt as additional authenticated data and Base64-encodes salt, IV, ciphertext and
/// 16-byte tag, in that order. Decrypt splits that layout back out and rebuilds the key from the
/// stored salt. It runs the counter transform only after the recomputed tag matches the stored one.
/// </summary>
internal static class GcmCrypto
{
    public static string Encrypt(string plainText, string password)
    {
        // Null or empty inputs give an empty string, so a non-empty result always holds at least
        // 48 bytes of salt, IV and tag plus one ciphertext byte.
        if (string.IsNullOrEmpty(plainText) || string.IsNullOrEmpty(password))
            return string.Empty;

        byte[] salt = RandomBytes(16);
        byte[] iv = RandomBytes(16);
        byte[] cipherData, tag;

        GcmEncrypt(DeriveKey(password, salt), iv, salt, System.Text.Encoding.UTF8.GetBytes(plainText), out cipherData, out tag);

        using (var ms = new System.IO.MemoryStream())
        {
            ms.Write(salt, 0, salt.Length);
            ms.Write(iv, 0, iv.Length);
            ms.Write(cipherData, 0, cipherData.Length);
            ms.Write(tag, 0, tag.Length);
            return System.Convert.ToBase64String(ms.ToArray());
        }
    }

    public static string Decrypt(string cipherText, string password)
    {
        byte[] salt, plainData;

        // Empty inputs give an empty string, while bad Base64, too-short data or a tag mismatch
        // (wrong password or altered bytes) give null.
        if (string.IsNullOrEmpty(cipherText) || string.IsNullOrEmpty(password))
            return string.Empty;

        byte[] data;
        try
        {
            data = System.Convert.FromBase64String(cipherText);
        }
        catch (System.FormatException)
        {
            return null;
        }

        // 48 is 16 salt plus 16 IV plus 16 tag; with 53 bytes the ciphertext is the 5 bytes at
        // offset 32 and the tag starts at 37.
        if (data.Length < 48)
            return null;

        salt = Slice(data, 0, 16);
        var iv = Slice(data, 16, 16);
        var cipherData = Slice(data, 32, data.Length - 16 - 16 - 16);
        var tag = Slice(data, data.Length - 16, 16);

        if (GcmDecrypt(DeriveKey(password, salt), iv, salt, cipherData, tag, out plainData))
            return System.Text.Encoding.UTF8.GetString(plainData);

        return null;
    }

    private static byte[] DeriveKey(string password, byte[] salt)
    {
        // 10000 PBKDF2 iterations; this constructor uses HMAC-SHA1, and the 32 bytes fit the
        // 256-bit key set in EncryptBlock.
        using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(PasswordToBytes(password), salt, 10000))
        {
            return kdf.GetBytes(32);
        }
    }

    private static byte[] PasswordToBytes(string password)
    {
        // Each char becomes one byte; Convert.ToByte throws OverflowException for a char above
        // 255.
        var bytes = new byte[password.Length];
        for (var i = 0; i < password.Length; ++i)
            bytes[i] = System.Convert.ToByte(password[i]);
        return bytes;
    }

    private static void GcmEncrypt(byte[] key, byte[] iv, byte[] aad, byte[] plainData, out byte[] cipherData, out byte[] tag)
    {
        // H, the GHASH subkey, is the encryption of the all-zero block.
        var H = EncryptBlock(key, new byte[16]);
        var j0 = ComputeJ0(H, iv);
        // Counting starts at J0 plus one, because J0 itself is kept to mask the tag.
        cipherData = CounterTransform(key, IncrementCopy(j0), plainData);
        var s = GHashWithLengths(H, aad, cipherData);
        tag = XorCopy(EncryptBlock(key, j0), s);
    }

    private static bool GcmDecrypt(byte[] key, byte[] iv, byte[] aad, byte[] cipherData, byte[] tag, out byte[] plainData)
    {
        var H = EncryptBlock(key, new byte[16]);
        var j0 = ComputeJ0(H, iv);
        // The tag is checked first, so no plaintext is produced from data that fails
        // authentication.
        var s = GHashWithLengths(H, aad, cipherData);
        var expectedTag = XorCopy(EncryptBlock(key, j0), s);
        if (!ConstantTimeEquals(tag, expectedTag))
        {
            plainData = null;
            return false;
        }
        plainData = CounterTransform(key, IncrementCopy(j0), cipherData);
        return true;
    }

    private static byte[] ComputeJ0(byte[] H, byte[] iv)
    {
        // A 12-byte IV becomes IV followed by 00 00 00 01. Encrypt's 16-byte IV instead goes
        // through GHASH with a length block of 64 zero bits then 128.
        if (iv.Length == 12)
        {
            var j0 = new byte[16];
            System.Buffer.BlockCopy(iv, 0, j0, 0, iv.Length);
            j0[15] = 1;
            return j0;
        }
        return GHash(H, iv, null, 0, (ulong) iv.Length * 8);
    }

    private static byte[] GHashWithLengths(byte[] H, byte[] aad, byte[] cipherData)
    {
        return GHash(H, aad, cipherData, (ulong) aad.Length * 8, (ulong) cipherData.Length * 8);
    }

    /// <summary>
    /// Folds first, then second, each zero-padded to whole 16-byte blocks, then one block holding
    /// both bit lengths as big-endian 64-bit halves.
    /// </summary>
    private static byte[] GHash(byte[] H, byte[] first, byte[] second, ulong firstBits, ulong secondBits)
    {
        var x = new byte[16];
        GHashUpdate(x, H, first);
        if (second != null)
            GHashUpdate(x, H, second);
        var lengthBlock = new byte[16];
        WriteUInt64BigEndian(lengthBlock, 0, firstBits);
        WriteUInt64BigEndian(lengthBlock, 8, secondBits);
        XorInPlace(x, lengthBlock);
        return GfMultiply(x, H);
    }

    private static void GHashUpdate(byte[] x, byte[] H, byte[] data)
    {
        for (int i = 0; i < data.Length; i += 16)
        {
            var block = new byte[16];
            // A final partial block is zero-padded before it is mixed in.
            var n = System.Math.Min(16, data.Length - i);
            System.Buffer.BlockCopy(data, i, block, 0, n);
            XorInPlace(x, block);
            System.Buffer.BlockCopy(GfMultiply(x, H), 0, x, 0, x.Length);
        }
    }

    private static byte[] CounterTransform(byte[] key, byte[] counter, byte[] input)
    {
        byte[] output = new byte[input.Length];
        // Works on a copy so the caller's counter block is left unchanged.
        byte[] counterBlock = Slice(counter, 0, counter.Length);
        for (int i = 0; i < input.Length; i += 16)
        {
            byte[] keyStream = EncryptBlock(key, counterBlock);
            // Extra keystream bytes in the last block are dropped, so the output is exactly as
            // long as the input, with no padding.
            var n = System.Math.Min(16, input.Length - i);
            for (int j = 0; j < n; ++j)
            {
                output[i + j] = (byte) (input[i + j] ^ keyStream[j]);
            }

            Increment(counterBlock);
        }
        return output;
    }

    private static byte[] EncryptBlock(byte[] key, byte[] block)
    {
        using (var aes = System.Security.Cryptography.Aes.Create())
        {
            aes.KeySize = 256;
            aes.BlockSize = 128;
            // ECB with no padding on one 16-byte block gives the bare AES block function; a new
            // Aes object is made per block.
            aes.Mode = System.Security.Cryptography.CipherMode.ECB;
            aes.Padding = System.Security.Cryptography.PaddingMode.None;
            aes.Key = key;

            using (var encryptor = aes.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(block, 0, block.Length);
            }
        }
    }

    private static byte[] GfMultiply(byte[] x, byte[] y)
    {
        var z = new byte[16];
        var v = Slice(y, 0, y.Length);
        // Multiplies in GF(2^128) with GCM bit order, where bit 0 is the top bit of byte 0.
        // Shifting v right multiplies it by x, and a bit shifted off byte 15 is reduced by xoring
        // 0xe1 into byte 0.
        for (int i = 0; i < 128; ++i)
        {
            if (GetBit(x, i))
                XorInPlace(z, v);
            var lsb = (v[15] & 1) != 0;
            ShiftRight(v);
            if (lsb)
                v[0] ^= 0xe1;
        }
        return z;
    }

    private static bool GetBit(byte[] data, int index)
    {
        return (data[index / 8] & (1 << (7 - index % 8))) != 0;
    }

    private static void ShiftRight(byte[] data)
    {
        int carry = 0;
        for (int i = 0; i < data.Length; ++i)
        {
            var nextCarry = data[i] & 1;
            data[i] = (byte) ((data[i] >> 1) | (carry << 7));
            carry = nextCarry;
        }
    }

    private static byte[] IncrementCopy(byte[] counter)
    {
        var copy = Slice(counter, 0, counter.Length);
        Increment(copy);
        return copy;
    }

    private static void Increment(byte[] counter)
    {
        // Only bytes 12 to 15 count, as a big-endian 32-bit value: 00 00 00 FF becomes 00 00 01
        // 00, and FF FF FF FF wraps to zero without carrying into byte 11.
        for (int i = 15; i >= 12; --i)
        {
            counter[i]++;
            if (counter[i] != 0)
                break;
        }
    }

    private static byte[] XorCopy(byte[] a, byte[] b)
    {
        byte[] result = Slice(a, 0, a.Length);
        XorInPlace(result, b);
        return result;
    }

    private static void XorInPlace(byte[] target, byte[] other)
    {
        // Runs over the target's length, so other must be at least as long.
        for (int i = 0; i < target.Length; ++i)
            target[i] ^= other[i];
    }

    private static void WriteUInt64BigEndian(byte[] buffer, int offset, ulong value)
    {
        // Fills from byte 7 backwards with the low byte first, so 128 gives seven zero bytes and
        // then 0x80.
        for (int i = 7; i >= 0; --i)
        {
            buffer[offset + i] = (byte) value;
            value >>= 8;
        }
    }

    private static byte[] Slice(byte[] source, int offset, int count)
    {
        var result = new byte[count];
        System.Buffer.BlockCopy(source, offset, result, 0, count);
        return result;
    }

    private static byte[] RandomBytes(int count)
    {
        var result = new byte[count];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            rng.GetBytes(result);
        }
        return result;
    }

    private static bool ConstantTimeEquals(byte[] a, byte[] b)
    {
        if (a == null || b == null)
            return false;
        // The length difference is folded into diff and the loop runs to the longer length without
        // stopping early, so the time spent does not depend on where the bytes first differ.
        int diff = a.Length ^ b.Length;
        var len = System.Math.Max(a.Length, b.Length);
        for (int i = 0; i < len; ++i)
        {
            var x = i < a.Length ? a[i] : (byte) 0;
            var y = i < b.Length ? b[i] : (byte) 0;
            diff |= x ^ y;
        }
        return diff == 0;
    }
}
