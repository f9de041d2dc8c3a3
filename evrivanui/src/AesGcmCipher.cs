/*
 * Encrypts text under a password and returns the Base64 of salt, IV, ciphertext and tag, and
 * Decrypt reverses it. Encrypt draws a 16-byte salt and a 16-byte IV and derives a 256-bit key
 * with PBKDF2. It then runs a GCM-style scheme built from single AES block encryptions: counter
 * mode for the data, and a GF(2^128) hash over the salt and ciphertext for the tag. Decrypt splits
 * the same layout, recomputes the tag and compares it before it decrypts.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class AesGcmCipher
{
	public static string Encrypt(string plainText, string password)
	{
		// A null or empty text or password gives an empty string, not ciphertext.
		if (!string.IsNullOrEmpty(plainText) && !string.IsNullOrEmpty(password))
		{
			byte[] salt = RandomBytes(16);
			byte[] iv = RandomBytes(16);
			byte[] key = DeriveKey(password, salt);
			byte[] bytes = Encoding.UTF8.GetBytes(plainText);
			// The salt is passed as the additional authenticated data, so a changed stored salt
			// also fails the tag check.
			EncryptCore(key, iv, salt, bytes, out byte[] cipherText, out byte[] tag);
			using (MemoryStream memoryStream = new MemoryStream())
			{
				// The layout is salt(16), IV(16), ciphertext, tag(16). Decrypt slices at these
				// fixed offsets, so this write order must match it.
				memoryStream.Write(salt, 0, salt.Length);
				memoryStream.Write(iv, 0, iv.Length);
				memoryStream.Write(cipherText, 0, cipherText.Length);
				memoryStream.Write(tag, 0, tag.Length);
				return Convert.ToBase64String(memoryStream.ToArray());
			}
		}
		return string.Empty;
	}

	public static string Decrypt(string cipherData, string password)
	{
		if (!string.IsNullOrEmpty(cipherData) && !string.IsNullOrEmpty(password))
		{
			byte[] data;
			// Input that is not valid Base64 returns null.
			try
			{
				data = Convert.FromBase64String(cipherData);
			}
			catch (FormatException)
			{
				return null;
			}
			// Anything shorter than the 48 fixed bytes of salt, IV and tag returns null. Exactly
			// 48 bytes means an empty ciphertext.
			if (data.Length < 48)
			{
				return null;
			}
			byte[] salt = Slice(data, 0, 16);
			byte[] iv = Slice(data, 16, 16);
			// For example, a 53-byte payload leaves 53 - 48 = 5 ciphertext bytes, starting at
			// offset 32.
			int length = data.Length - 16 - 16 - 16;
			byte[] cipherText = Slice(data, 32, length);
			byte[] tag = Slice(data, data.Length - 16, 16);
			byte[] key = DeriveKey(password, salt);
			// A tag mismatch, including one from a wrong password, returns null, unlike the empty
			// string returned for empty input.
			if (!DecryptCore(key, iv, salt, cipherText, tag, out byte[] plainBytes))
			{
				return null;
			}
			return Encoding.UTF8.GetString(plainBytes);
		}
		return string.Empty;
	}

	private static byte[] DeriveKey(string password, byte[] salt)
	{
		// PBKDF2 runs 10000 iterations with the class's default hash, and its 32 output bytes
		// become the AES-256 key.
		using (Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(ToBytes(password), salt, 10000))
		{
			return rfc2898DeriveBytes.GetBytes(32);
		}
	}

	private static byte[] ToBytes(string text)
	{
		// Characters up to 255 take one byte each. For example, 'é' (233) becomes the single byte
		// 233, where UTF-8 would give two.
		byte[] result = new byte[text.Length];
		for (int i = 0; i < text.Length; i++)
		{
			// One byte a character; a character above 255 does not fit one, so such a string is
			// taken as UTF-8.
			if (text[i] > 255)
			{
				return Encoding.UTF8.GetBytes(text);
			}
			result[i] = Convert.ToByte(text[i]);
		}
		return result;
	}

	private static void EncryptCore(byte[] key, byte[] iv, byte[] aad, byte[] plainText, out byte[] cipherText, out byte[] tag)
	{
		byte[] hashKey = EncryptBlock(key, new byte[16]);
		byte[] counter = GetInitialCounter(hashKey, iv);
		// The data is encrypted from counter + 1, because the initial counter block itself is kept
		// to mask the hash into the tag.
		cipherText = CtrTransform(key, IncrementedCopy(counter), plainText);
		byte[] hash = ComputeHash(hashKey, aad, cipherText);
		tag = XorCopy(EncryptBlock(key, counter), hash);
	}

	private static bool DecryptCore(byte[] key, byte[] iv, byte[] aad, byte[] cipherText, byte[] tag, out byte[] plainText)
	{
		byte[] hashKey = EncryptBlock(key, new byte[16]);
		byte[] counter = GetInitialCounter(hashKey, iv);
		byte[] hash = ComputeHash(hashKey, aad, cipherText);
		byte[] expectedTag = XorCopy(EncryptBlock(key, counter), hash);
		// The tag is checked before any plaintext is produced, so data that fails the check is
		// never decrypted.
		if (!ConstantTimeEquals(tag, expectedTag))
		{
			plainText = null;
			return false;
		}
		plainText = CtrTransform(key, IncrementedCopy(counter), cipherText);
		return true;
	}

	private static byte[] GetInitialCounter(byte[] hashKey, byte[] iv)
	{
		// A 12-byte IV is used directly, with the counter set to 1. Any other length, including
		// the 16-byte IV this class makes, is hashed into the counter block.
		if (12 == iv.Length)
		{
			byte[] counter = new byte[16];
			Buffer.BlockCopy(iv, 0, counter, 0, iv.Length);
			counter[15] = 1;
			return counter;
		}
		return GHash(hashKey, iv, null, 0uL, checked((ulong)iv.Length * 8uL));
	}

	private static byte[] ComputeHash(byte[] hashKey, byte[] aad, byte[] cipherText)
	{
		return GHash(hashKey, aad, cipherText, checked((ulong)aad.Length * 8uL), checked((ulong)cipherText.Length * 8uL));
	}

	private static byte[] GHash(byte[] hashKey, byte[] first, byte[] second, ulong firstBits, ulong secondBits)
	{
		byte[] state = new byte[16];
		GHashUpdate(state, hashKey, first);
		if (second != null)
		{
			GHashUpdate(state, hashKey, second);
		}
		byte[] lengthBlock = new byte[16];
		// The final block holds both lengths in bits as big-endian 64-bit values. For example, 10
		// bytes of data gives 80.
		WriteUInt64(lengthBlock, 0, firstBits);
		WriteUInt64(lengthBlock, 8, secondBits);
		XorInPlace(state, lengthBlock);
		return GfMultiply(state, hashKey);
	}

	private static void GHashUpdate(byte[] state, byte[] hashKey, byte[] data)
	{
		for (int i = 0; i < data.Length; i += 16)
		{
			// A short last block is zero-padded to 16 bytes before it is mixed in.
			int count = Math.Min(16, data.Length - i);
			byte[] block = new byte[16];
			Buffer.BlockCopy(data, i, block, 0, count);
			XorInPlace(state, block);
			Buffer.BlockCopy(GfMultiply(state, hashKey), 0, state, 0, state.Length);
		}
	}

	private static byte[] CtrTransform(byte[] key, byte[] counter, byte[] input)
	{
		byte[] output = new byte[input.Length];
		byte[] block = Slice(counter, 0, counter.Length);
		for (int i = 0; i < input.Length; i += 16)
		{
			byte[] keyStream = EncryptBlock(key, block);
			int count = Math.Min(16, input.Length - i);
			for (int j = 0; j < count; j++)
			{
				output[i + j] = (byte)(input[i + j] ^ keyStream[j]);
			}
			IncrementCounter(block);
		}
		return output;
	}

	private static byte[] EncryptBlock(byte[] key, byte[] block)
	{
		using (Aes aes = Aes.Create())
		{
			aes.KeySize = 256;
			aes.Key = key;
			// ECB with no padding on one 16-byte block gives the raw AES block function. A new Aes
			// object is created for each block.
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;
			aes.BlockSize = 128;
			using (ICryptoTransform cryptoTransform = aes.CreateEncryptor())
			{
				return cryptoTransform.TransformFinalBlock(block, 0, block.Length);
			}
		}
	}

	private static byte[] GfMultiply(byte[] x, byte[] y)
	{
		byte[] result = new byte[16];
		byte[] v = Slice(y, 0, y.Length);
		for (int i = 0; i < 128; i++)
		{
			// The bits of x are read most significant first. The mask is 0xFF when the bit is set,
			// so v is added without a branch.
			byte mask = unchecked((byte)(-((x[i / 8] >> (7 - i % 8)) & 1)));
			for (int j = 0; j < 16; j++)
			{
				result[j] ^= (byte)(v[j] & mask);
			}
			int lowBit = v[15] & 1;
			ShiftRight(v);
			// When a bit is shifted out of v, XORing 225 into the first byte reduces it back into
			// the 128-bit field.
			v[0] ^= unchecked((byte)(225 & -lowBit));
		}
		return result;
	}

	private static bool GetBit(byte[] data, int index)
	{
		return (data[index / 8] & (1 << 7 - index % 8)) != 0;
	}

	private static void ShiftRight(byte[] data)
	{
		int carry = 0;
		for (int i = 0; i < data.Length; i++)
		{
			int lowBit = data[i] & 1;
			// Each byte's low bit carries into the top bit of the next byte, which shifts the
			// whole 16-byte value right by one bit.
			data[i] = (byte)(data[i] >> 1 | (carry << 7));
			carry = lowBit;
		}
	}

	private static byte[] IncrementedCopy(byte[] counter)
	{
		byte[] result = Slice(counter, 0, counter.Length);
		IncrementCounter(result);
		return result;
	}

	private static void IncrementCounter(byte[] counter)
	{
		// Only the last four bytes count, wrapping within 32 bits. For example, 00 00 00 FF
		// becomes 00 00 01 00, and FF FF FF FF wraps to zero without touching byte 11.
		for (int i = 15; i >= 12; i--)
		{
			counter[i]++;
			if (counter[i] != 0)
			{
				break;
			}
		}
	}

	private static byte[] XorCopy(byte[] left, byte[] right)
	{
		byte[] result = Slice(left, 0, left.Length);
		XorInPlace(result, right);
		return result;
	}

	private static void XorInPlace(byte[] target, byte[] source)
	{
		for (int i = 0; i < target.Length; i++)
		{
			target[i] ^= source[i];
		}
	}

	private static void WriteUInt64(byte[] buffer, int offset, ulong value)
	{
		// The value is written big-endian, so its lowest byte lands at offset + 7.
		for (int i = 7; i >= 0; i--)
		{
			buffer[offset + i] = (byte)value;
			value >>= 8;
		}
	}

	private static byte[] Slice(byte[] source, int offset, int count)
	{
		byte[] result = new byte[count];
		Buffer.BlockCopy(source, offset, result, 0, count);
		return result;
	}

	private static byte[] RandomBytes(int count)
	{
		byte[] result = new byte[count];
		using (RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create())
		{
			randomNumberGenerator.GetBytes(result);
		}
		return result;
	}

	private static bool ConstantTimeEquals(byte[] left, byte[] right)
	{
		if (left != null && right != null)
		{
			// The length difference seeds diff, and the shorter array is read as zeros past its
			// end. Every byte is compared with no early exit, and a null on either side returns
			// false.
			int diff = left.Length ^ right.Length;
			int length = Math.Max(left.Length, right.Length);
			for (int i = 0; i < length; i++)
			{
				byte leftByte = (i < left.Length) ? left[i] : ((byte)0);
				byte rightByte = (i < right.Length) ? right[i] : ((byte)0);
				diff |= leftByte ^ rightByte;
			}
			return diff == 0;
		}
		return false;
	}
}
