/*
 * Hashes ASCII-encoded text with SHA-1 and passes the digest to HexConverter.ToHexString. The
 * short form keeps the first eight characters of that string. UniqueId hashes a fresh GUID string
 * on every read, so two reads give different values.
 */
using System;

static class HashHelper {
    
    public static byte[] ComputeHashBytes(string text) {
        // Null or empty input returns an empty array and no hashing is done.
        if ((string.IsNullOrEmpty(text) == true)) {
            return new byte[0];
        }
        using (System.Security.Cryptography.SHA1Managed cs = new System.Security.Cryptography.SHA1Managed()) {
            return cs.ComputeHash(System.Text.Encoding.ASCII.GetBytes(text));
        }
    }
    
    public static string ComputeHashHex(string text) {
        return HexConverter.ToHexString(HashHelper.ComputeHashBytes(text));
    }
    
    public static string ComputeShortHash(string text) {
        return ComputeHashHex(text).Substring(0, 8);
    }
    
    public static string UniqueId {
        get {
            return ComputeHashHex(System.Guid.NewGuid().ToString());
        }
    }
}
