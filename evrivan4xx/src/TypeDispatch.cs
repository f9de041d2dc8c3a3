/*
 * Sends encryption and decryption to one of several cipher classes chosen by an integer scheme.
 * Schemes 1 to 4 each select a specific class, and every other value falls back to PasswordCipher.
 */
using System;

static class TypeDispatch {
    
    public static string Encrypt(string text, string key, int scheme) {
        if ((1 == scheme)) {
            return LegacyPasswordCipher.Encrypt(text, key);
        }
        if ((2 == scheme)) {
            return SaltedAesCipher.Encrypt(text, key);
        }
        if ((3 == scheme)) {
            return KeyedPasswordCipher.Encrypt(text, key);
        }
        if ((4 == scheme)) {
            return AesGcmCipher.Encrypt(text, key);
        }
        // Any scheme outside 1 to 4, including 0 or a negative value, ends up here, so an unknown
        // scheme still produces output.
        return PasswordCipher.Encrypt(text, key);
    }
    
    /// <summary>
    /// Must use the same scheme mapping as Encrypt, or stored text will not decrypt.
    /// </summary>
    public static string Decrypt(string text, string key, int scheme) {
        try {
            if ((1 == scheme)) {
                return LegacyPasswordCipher.Decrypt(text, key);
            }
            if ((2 == scheme)) {
                return SaltedAesCipher.Decrypt(text, key);
            }
            if ((3 == scheme)) {
                return KeyedPasswordCipher.Decrypt(text, key);
            }
            if ((4 == scheme)) {
                return AesGcmCipher.Decrypt(text, key);
            }
            return PasswordCipher.Decrypt(text, key);
        }
        catch (System.Security.Cryptography.CryptographicException) {
            return null;
        }
        catch (System.OverflowException) {
            return null;
        }
        catch (System.Exception) {
            throw;
        }
    }
}
