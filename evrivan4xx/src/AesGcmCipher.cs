using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>
/// Builds AES-GCM by hand on top of single-block AES encryption. Encrypt's output is the Base64 of
/// salt, IV, ciphertext and tag concatenated in that order; the salt, IV and tag are 16 bytes each.
/// </summary>
internal static class AesGcmCipher {
	// High-level API

	public static string Encrypt(string plainText, string password) {
		// Empty input gives an empty string rather than ciphertext, and Decrypt maps empty input
		// back to an empty string.
		if (string.IsNullOrEmpty(plainText) || string.IsNullOrEmpty(password)) {
			return string.Empty;
		}

		byte[] salt = RandomBytes(16);
		// A 16-byte IV makes InitialCounter take its GHASH branch rather than the 12-byte
		// shortcut.
		byte[] iv = RandomBytes(16);
		byte[] cipher;
		byte[] tag;
		string result;

		// The salt also serves as the additional authenticated data, so changing the stored salt
		// makes the tag check fail.
		EncryptCore(DeriveKey(password, salt), iv, salt, System.Text.Encoding.UTF8.GetBytes(plainText), out cipher, out tag);
		using (MemoryStream ms = new MemoryStream()) {
			ms.Write(salt, 0, salt.Length);
			ms.Write(iv, 0, iv.Length);
			ms.Write(cipher, 0, cipher.Length);
			ms.Write(tag, 0, tag.Length);
			result = Convert.ToBase64String(ms.ToArray());
		}
		return result;
	}

	public static string Decrypt(string cipherText, string password) {
		byte[] data;

		if (string.IsNullOrEmpty(cipherText) || string.IsNullOrEmpty(password)) {
			return string.Empty;
		}
		try {
			data = Convert.FromBase64String(cipherText);
		} catch (FormatException) {
			// Null marks a failure, which keeps it distinct from the empty string returned for
			// empty input.
			return null;
		}

		// 48 bytes is salt plus IV plus tag, so exactly 48 bytes means an empty ciphertext, which
		// decrypts to an empty string.
		if (data.Length < 48) {
			return null;
		}

		byte[] salt = SubArray(data, 0, 16);
		byte[] iv = SubArray(data, 16, 16);
		// The ciphertext is whatever lies between the IV and the tag; for example, 64 bytes of
		// data leave 16 ciphertext bytes starting at offset 32.
		byte[] cipher = SubArray(data, 32, data.Length - 16 - 16 - 16);
		byte[] tag = SubArray(data, data.Length - 16, 16);

		// A wrong password derives a different key, so the tag fails to match and Decrypt returns
		// null.
		if (!DecryptCore(DeriveKey(password, salt), iv, salt, cipher, tag, out byte[] plain)) {
			return null;
		}
		return System.Text.Encoding.UTF8.GetString(plain);
	}

	// Key derivation
	private static byte[] DeriveKey(string password, byte[] salt) {
		// PBKDF2 with 10000 iterations yields 32 bytes, the 256-bit key that AesEncryptBlock
		// expects.
		using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(ToByteArray(password), salt, 10000)) {
			return pbkdf2.GetBytes(32);
		}
	}

	// Converts each character of the string into one byte; a string with a character above 255,
	// which one byte cannot hold, is taken as UTF-8 instead.
	private static byte[] ToByteArray(string text) {
		// A character such as 233 becomes the single byte 233, not its two-byte UTF-8 form, so the
		// same password can give different keys depending on the other characters.
		byte[] result = new byte[text.Length];

		for (int i = 0; i < text.Length; i++) {
			if (text[i] > 255) {
				return System.Text.Encoding.UTF8.GetBytes(text);
			}
			result[i] = Convert.ToByte(text[i]);
		}
		return result;
	}

	// Core GCM encryption/decryption
	static void EncryptCore(byte[] key, byte[] iv, byte[] aad, byte[] plain, out byte[] cipher, out byte[] tag) {
		// The hash key H is AES of an all-zero block under the same key.
		byte[] hashKey = AesEncryptBlock(key, new byte[16]);
		byte[] counter = InitialCounter(hashKey, iv);
		// The first counter block is kept for masking the tag; data uses the counter blocks after
		// it.
		cipher = Gctr(key, IncrementCopy(counter), plain);
		byte[] hash = GHash(hashKey, aad, cipher);
		tag = XorCopy(AesEncryptBlock(key, counter), hash);
	}

	static bool DecryptCore(byte[] key, byte[] iv, byte[] aad, byte[] cipher, byte[] tag, out byte[] plain) {
		byte[] hashKey = AesEncryptBlock(key, new byte[16]);
		byte[] counter = InitialCounter(hashKey, iv);
		byte[] hash = GHash(hashKey, aad, cipher);
		byte[] expected = XorCopy(AesEncryptBlock(key, counter), hash);
		if (!ConstantTimeEquals(tag, expected)) {
			plain = null;
			return false;
		}
		plain = Gctr(key, IncrementCopy(counter), cipher);
		return true;
	}

	// Internal GCM ops
	static byte[] InitialCounter(byte[] hashKey, byte[] iv) {
		// A 12-byte IV becomes IV || 0...01 directly. Any other length is hashed, with a length
		// block of zero bits followed by the IV's bit length.
		if (iv.Length == 12) {
			byte[] result = new byte[16];
			Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
			result[15] = 1;
			return result;
		} else {
			return GHashWithLengths(hashKey, iv, null, 0, (ulong)iv.Length * 8);
		}
	}

	static byte[] GHash(byte[] hashKey, byte[] aad, byte[] cipher) {
		return GHashWithLengths(hashKey, aad, cipher, (ulong)aad.Length * 8, (ulong)cipher.Length * 8);
	}

	static byte[] GHashWithLengths(byte[] hashKey, byte[] first, byte[] second, ulong firstBits, ulong secondBits) {
		byte[] state = new byte[16];
		GHashUpdate(state, hashKey, first);
		if (second != null) {
			GHashUpdate(state, hashKey, second);
		}

		// The length block holds two big-endian 64-bit bit counts.
		byte[] lengths = new byte[16];
		WriteUInt64(lengths, 0, firstBits);
		WriteUInt64(lengths, 8, secondBits);
		Xor(state, lengths);
		return GfMultiply(state, hashKey);
	}

	static void GHashUpdate(byte[] state, byte[] hashKey, byte[] data) {
		int count = 0;
		// A final partial block is zero-padded because each block starts as a fresh array.
		while (count < data.Length) {
			byte[] block = new byte[16];
			int blockLength = Math.Min(16, data.Length - count);
			Buffer.BlockCopy(data, count, block, 0, blockLength);
			Xor(state, block);
			// After XORing in the block, the state is replaced by state × H.
			Buffer.BlockCopy(GfMultiply(state, hashKey), 0, state, 0, state.Length);
			count += 16;
		}
	}

	static byte[] Gctr(byte[] key, byte[] initialCounter, byte[] data) {
		byte[] result = new byte[data.Length];
		byte[] counter = SubArray(initialCounter, 0, initialCounter.Length);
		byte[] keyStream;
		int blockLength;
		// Each 16-byte chunk is XORed with AES of the counter; a short last chunk uses only the
		// start of the keystream.
		for (int i = 0; i < data.Length; i += 16) {
			keyStream = AesEncryptBlock(key, counter);
			blockLength = Math.Min(16, data.Length - i);
			for (int j = 0; j < blockLength; j++) {
				result[i + j] = (byte)(data[i + j] ^ keyStream[j]);
			}
			Increment32(counter);
		}
		return result;
	}

	// AES
	static byte[] AesEncryptBlock(byte[] key, byte[] data) {
		// ECB with no padding is raw AES on one block, so the data must be exactly 16 bytes and
		// the key 32 bytes.
		using (Aes aes = Aes.Create()) {
			aes.KeySize = 256;
			aes.BlockSize = 128;
			aes.Key = key;
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.None;

			using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
				return encryptor.TransformFinalBlock(data, 0, data.Length);
			}
		}
	}

	// Counter + Utilities
	static byte[] IncrementCopy(byte[] a) {
		byte[] c = SubArray(a, 0, a.Length);
		Increment32(c);
		return c;
	}

	static void Increment32(byte[] a) {
		// Only bytes 12 to 15 count, in big-endian order; for example ...00 FF becomes ...01 00,
		// and a full wrap stops at byte 12.
		for (int i = 15; i >= 12; i--) {
			if (++a[i] != 0) {
				break;
			}
		}
	}

	static byte[] XorCopy(byte[] a, byte[] b) {
		byte[] result = SubArray(a, 0, a.Length);
		Xor(result, b);
		return result;
	}

	static byte[] GfMultiply(byte[] x, byte[] y) {
		byte[] result = new byte[16];
		byte[] v = SubArray(y, 0, y.Length);
		// Bit 0 is the most significant bit of byte 0. When a 1 bit shifts out of v, XORing 0xE1
		// into byte 0 reduces v modulo the GCM polynomial.
		for (int i = 0; i < 128; i++) {
			if (GetBit(x, i)) {
				Xor(result, v);
			}
			bool lowBit = (v[15] & 1) != 0;
			ShiftRight(v);
			if (lowBit) {
				v[0] ^= 0xE1;
			}
		}
		return result;
	}

	static bool GetBit(byte[] a, int i) {
		return ((a[i / 8] & (1 << (7 - (i % 8)))) != 0);
	}

	static void ShiftRight(byte[] a) {
		int i;
		int carry = 0;
		for (i = 0; i < a.Length; i++) {
			int lowBit = a[i] & 1;
			a[i] = (byte)((a[i] >> 1) | (carry << 7));
			carry = lowBit;
		}
	}

	static void Xor(byte[] a, byte[] b) {
		// Xor runs over a's length, so b must be at least as long as a.
		for (int i = 0; i < a.Length; i++) {
			a[i] ^= b[i];
		}
	}

	static void WriteUInt64(byte[] a, int index, ulong b) {
		for (int i = 7; i >= 0; i--) {
			// The least significant byte goes to index+7, which gives big-endian order.
			a[index + i] = (byte)b;
			b >>= 8;
		}
	}

	static byte[] SubArray(byte[] a, int index, int length) {
		byte[] result = new byte[length];
		Buffer.BlockCopy(a, index, result, 0, length);
		return result;
	}

	static byte[] RandomBytes(int length) {
		byte[] data = new byte[length];
		using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) {
			rng.GetBytes(data);
		}
		return data;
	}

	static bool ConstantTimeEquals(byte[] a, byte[] b) {
		if (a == null || b == null) {
			return false;
		}

		int max = Math.Max(a.Length, b.Length);
		// Unequal lengths set difference nonzero, and the loop runs over the full longer length
		// without exiting early.
		int difference = a.Length ^ b.Length;

		for (int i = 0; i < max; i++) {
			byte bx = (a.Length > i) ? a[i] : (byte)0;
			byte by = (b.Length > i) ? b[i] : (byte)0;
			difference |= bx ^ by;
		}

		return (difference == 0);
	}
}
