/*
 * Hashes UTF-8 text or raw bytes with SHA-256 or HMAC-SHA256 and passes digests to HexConverter
 * for hex strings.
 */
using System.Security.Cryptography;
using System.Text;

#nullable disable
public static class HashUtil
{
  private static readonly Encoding Utf8 = Encoding.UTF8;

  public static string ComputeSha256Hex(string text) => HexConverter.ToHexString(HashUtil.ComputeSha256(HashUtil.Utf8.GetBytes(text)));

  /// <summary>
  /// A length of zero or less hashes all of data; a positive length hashes only the first length
  /// bytes, e.g. 5 hashes data[0..4].
  /// </summary>
  public static byte[] ComputeSha256(byte[] data, int length = 0)
  {
    using (SHA256 sha256 = SHA256.Create())
      return sha256.ComputeHash(data, 0, length > 0 ? length : data.Length);
  }

  public static string ComputeHmacSha256Hex(string text, string key)
  {
    return HexConverter.ToHexString(HashUtil.ComputeHmacSha256(HashUtil.Utf8.GetBytes(text), HashUtil.Utf8.GetBytes(key)));
  }

  public static byte[] ComputeHmacSha256(byte[] data, byte[] key)
  {
    using (HMACSHA256 hmac = new HMACSHA256(key))
      return hmac.ComputeHash(data);
  }

  /// <summary>
  /// 64 characters is the hex length of a 32-byte SHA-256 digest.
  /// </summary>
  public static bool IsSha256Hex(string text) => HexConverter.IsHexOfLength(text, 64);
}
