/*
 * Turns a password into a self-describing Base64 token and back, keyed by a shared secret string.
 * Encrypt draws a random salt and IV and derives an AES key and an HMAC key from the secret with
 * PBKDF2. It encrypts with AES-CBC and appends an HMAC-SHA256 computed over a binary header plus
 * the salt, IV and ciphertext. Decrypt parses that layout with strict size checks, then recomputes
 * and compares the MAC before it attempts any decryption. The iteration count travels inside the
 * token, so both sides only need to share the secret.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class PasswordCipher
{
	/// <summary>
	/// Seven marker bytes that open every payload; TryParse rejects any token that does not start
	/// with them.
	/// </summary>
	private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TNTDRV\u0001");

	public static string Encrypt(string plaintext, string serverSecret)
	{
		// Empty input yields an empty string rather than a token, and Decrypt mirrors this by
		// returning empty for empty input.
		if (string.IsNullOrEmpty(plaintext) || string.IsNullOrEmpty(serverSecret))
		{
			return string.Empty;
		}
		byte[] salt = RandomBytes(16);
		// This value is stored in the header, so changing it keeps older tokens readable as long
		// as new values stay within TryParse's limit of 1,000,000.
		int iterations = 10000;
		int macLength = 32;
		byte[] iv = RandomBytes(16);
		DeriveKeys(serverSecret, salt, iterations, out var encKey, out var macKey);
		byte[] ciphertext = AesEncrypt(Encoding.UTF8.GetBytes(plaintext), encKey, iv);
		byte[] payload = BuildPayload(iterations, salt, iv, ciphertext, macLength);
		byte[] result;
		// The MAC covers the header, salt, IV and ciphertext, so tampering with any of them,
		// including the iteration count, fails verification. Example: a 5-byte password pads to 16
		// ciphertext bytes, giving 29 header + 16 + 16 + 16 = 77 payload bytes. Adding the 32 MAC
		// bytes makes 109 bytes, which is 148 Base64 characters.
		using (HMACSHA256 hMACSHA = new HMACSHA256(macKey))
		{
			result = hMACSHA.ComputeHash(payload);
		}
		using MemoryStream memoryStream = new MemoryStream();
		memoryStream.Write(payload, 0, payload.Length);
		memoryStream.Write(result, 0, result.Length);
		return Convert.ToBase64String(memoryStream.ToArray());
	}

	/// <summary>
	/// Returns empty for empty input but null for any malformed, altered or wrongly keyed token, so
	/// callers must tell these two cases apart.
	/// </summary>
	public static string Decrypt(string encB64, string serverSecret)
	{
		if (string.IsNullOrEmpty(encB64) || string.IsNullOrEmpty(serverSecret))
		{
			return string.Empty;
		}
		byte[] payloadAndMac;
		try
		{
			payloadAndMac = Convert.FromBase64String(encB64);
		}
		catch (FormatException)
		{
			return null;
		}
		if (!TryParse(payloadAndMac, out var iterations, out var salt, out var iv, out var ciphertext, out var mac, out var authLen))
		{
			return null;
		}
		DeriveKeys(serverSecret, salt, iterations, out var encKey, out var macKey);
		byte[] expectedMac;
		using (HMACSHA256 hMACSHA = new HMACSHA256(macKey))
		{
			// Hashes only the first authLen bytes, which are exactly the payload bytes Encrypt
			// hashed, leaving the trailing MAC out.
			expectedMac = hMACSHA.ComputeHash(payloadAndMac, 0, authLen);
		}
		// This check runs before AesDecrypt, so a token with a wrong MAC never reaches the padding
		// check.
		if (!ConstantTimeEquals(mac, expectedMac))
		{
			return null;
		}
		try
		{
			byte[] bytes = AesDecrypt(ciphertext, encKey, iv);
			return Encoding.UTF8.GetString(bytes);
		}
		catch (CryptographicException)
		{
			return null;
		}
	}

	private static byte[] BuildPayload(int iterations, byte[] salt, byte[] iv, byte[] ciphertext, int macLen)
	{
		using MemoryStream memoryStream = new MemoryStream();
		BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
		try
		{
			binaryWriter.Write(Magic);
			// Two format bytes, both 1, that TryParse requires exactly; changing either makes
			// existing readers reject new tokens.
			binaryWriter.Write((byte)1);
			binaryWriter.Write((byte)1);
			binaryWriter.Write(iterations);
			binaryWriter.Write(salt.Length);
			binaryWriter.Write(iv.Length);
			binaryWriter.Write(ciphertext.Length);
			binaryWriter.Write(macLen);
			binaryWriter.Write(salt);
			binaryWriter.Write(iv);
			binaryWriter.Write(ciphertext);
			binaryWriter.Flush();
			return memoryStream.ToArray();
		}
		finally
		{
			if (binaryWriter != null)
			{
				binaryWriter.Dispose();
			}
		}
	}

	/// <summary>
	/// When this returns false, the out values may be partly filled; callers use them only on true.
	/// </summary>
	private static bool TryParse(byte[] data, out int iterations, out byte[] salt, out byte[] iv, out byte[] ciphertext, out byte[] mac, out int authLen)
	{
		iterations = 0;
		ciphertext = null;
		salt = null;
		iv = null;
		mac = null;
		authLen = 0;
		try
		{
			using MemoryStream input = new MemoryStream(data);
			using BinaryReader binaryReader = new BinaryReader(input);
			// ReadBytes returns fewer bytes on short input, and the comparison then fails on the
			// length difference.
			if (!ConstantTimeEquals(binaryReader.ReadBytes(Magic.Length), Magic))
			{
				return false;
			}
			if (binaryReader.ReadByte() != 1)
			{
				return false;
			}
			if (binaryReader.ReadByte() != 1)
			{
				return false;
			}
			iterations = binaryReader.ReadInt32();
			int saltLength = binaryReader.ReadInt32();
			int ivLength = binaryReader.ReadInt32();
			int ciphertextLength = binaryReader.ReadInt32();
			int macLength = binaryReader.ReadInt32();
			// Bounds the iteration count read from the token, because it drives PBKDF2, which must
			// run before the MAC can be checked.
			if (iterations <= 0 || iterations > 1000000)
			{
				return false;
			}
			if (saltLength != 16)
			{
				return false;
			}
			if (ivLength != 16)
			{
				return false;
			}
			if (ciphertextLength <= 0)
			{
				return false;
			}
			if (macLength != 32)
			{
				return false;
			}
			salt = binaryReader.ReadBytes(saltLength);
			iv = binaryReader.ReadBytes(ivLength);
			ciphertext = binaryReader.ReadBytes(ciphertextLength);
			if (salt.Length != saltLength)
			{
				return false;
			}
			if (iv.Length != ivLength)
			{
				return false;
			}
			if (ciphertext.Length != ciphertextLength)
			{
				return false;
			}
			// The position after the ciphertext is where the MAC begins, so it equals the length
			// of the authenticated region.
			authLen = checked((int)input.Position);
			mac = binaryReader.ReadBytes(macLength);
			if (mac.Length != macLength)
			{
				return false;
			}
			// Any trailing bytes after the MAC make the token invalid.
			return input.Position == input.Length;
		}
		catch (EndOfStreamException)
		{
			return false;
		}
		catch (IOException)
		{
			return false;
		}
		catch (OverflowException)
		{
			return false;
		}
	}

	private static void DeriveKeys(string serverSecret, byte[] salt, int iterations, out byte[] encKey, out byte[] macKey)
	{
		using Rfc2898DeriveBytes rfc2898DeriveBytes = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(serverSecret), salt, iterations, HashAlgorithmName.SHA256);
		// A single 64-byte PBKDF2-SHA256 output is split in two: the first 32 bytes become the
		// AES-256 key and the last 32 the HMAC key.
		byte[] bytes = rfc2898DeriveBytes.GetBytes(64);
		encKey = new byte[32];
		macKey = new byte[32];
		Buffer.BlockCopy(bytes, 0, encKey, 0, encKey.Length);
		Buffer.BlockCopy(bytes, encKey.Length, macKey, 0, macKey.Length);
	}

	private static byte[] AesEncrypt(byte[] plaintextBytes, byte[] encKey, byte[] iv)
	{
		using Aes aes = Aes.Create();
		aes.KeySize = 256;
		aes.BlockSize = 128;
		aes.Key = encKey;
		aes.IV = iv;
		// With PKCS7 padding, the ciphertext is always a whole number of 16-byte blocks and at
		// least one block, even for short input.
		aes.Mode = CipherMode.CBC;
		aes.Padding = PaddingMode.PKCS7;
		using ICryptoTransform transform = aes.CreateEncryptor();
		using MemoryStream memoryStream = new MemoryStream();
		using CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
		cryptoStream.Write(plaintextBytes, 0, plaintextBytes.Length);
		cryptoStream.FlushFinalBlock();
		return memoryStream.ToArray();
	}

	private static byte[] AesDecrypt(byte[] cipher, byte[] encKey, byte[] iv)
	{
		using Aes aes = Aes.Create();
		aes.KeySize = 256;
		aes.BlockSize = 128;
		aes.Key = encKey;
		aes.IV = iv;
		aes.Mode = CipherMode.CBC;
		aes.Padding = PaddingMode.PKCS7;
		using ICryptoTransform transform = aes.CreateDecryptor();
		using MemoryStream stream = new MemoryStream(cipher);
		using CryptoStream cryptoStream = new CryptoStream(stream, transform, CryptoStreamMode.Read);
		using MemoryStream memoryStream = new MemoryStream();
		// Padding is verified at the end of the stream; a bad final block throws
		// CryptographicException, which Decrypt turns into null.
		cryptoStream.CopyTo(memoryStream);
		return memoryStream.ToArray();
	}

	private static byte[] RandomBytes(int len)
	{
		byte[] array = new byte[len];
		using (RandomNumberGenerator randomNumberGenerator = RandomNumberGenerator.Create())
		{
			randomNumberGenerator.GetBytes(array);
		}
		return array;
	}

	private static bool ConstantTimeEquals(byte[] left, byte[] right)
	{
		if (left == null || right == null)
		{
			return false;
		}
		// The result starts nonzero on a length mismatch and the loop walks the longer length,
		// padding the shorter array with zeros. Its timing therefore depends on length only, not
		// on where the bytes differ.
		int difference = left.Length ^ right.Length;
		int length = Math.Max(left.Length, right.Length);
		for (int i = 0; i < length; i++)
		{
			byte leftByte = ((i < left.Length) ? left[i] : ((byte)0));
			byte rightByte = ((i < right.Length) ? right[i] : ((byte)0));
			difference |= leftByte ^ rightByte;
		}
		return difference == 0;
	}
}
