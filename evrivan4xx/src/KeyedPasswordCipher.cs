/*
 * Encrypts and decrypts text with DES under a key derived from a password, and carries the data as
 * Base64. Encrypt writes a 4-byte IV length, then the IV, then the ciphertext into one buffer.
 * Decrypt reads the IV back with ReadByteArray and decrypts the rest. Both return an empty string
 * if the text or the password is null or empty.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class KeyedPasswordCipher {
    public static string Encrypt(string inputText, string password) {
        if (string.IsNullOrEmpty(inputText) || string.IsNullOrEmpty(password)) {
            return string.Empty;
        }

        string retVal = null;
        // Both methods use the same password and salt, so the first GetBytes call yields the same
        // key bytes on each side.
        using (var pdb = new Rfc2898DeriveBytes(password, SaltBytes)) //используем SaltBytes

        {
            using (var descsp = new DESCryptoServiceProvider()) {
                // KeySize is in bits, so the default 64 gives an 8-byte key.
                descsp.Key = pdb.GetBytes(descsp.KeySize / 8); //создаем ключ из пароля и пароль
                // The IV is the provider's own and cannot be derived from the password, which is
                // why it is stored in the output.
                using (var desEncryptor = descsp.CreateEncryptor(descsp.Key, descsp.IV)) { //создаем объект шифрования
                    // Записываем зашифрованные данные в MemoryStream
                    using (var msEncrypt = new MemoryStream())
                    {
                        // The output starts with the length prefix and the IV, so with an 8-byte
                        // IV the ciphertext begins at offset 12.
                        msEncrypt.Write(BitConverter.GetBytes(descsp.IV.Length), 0, 4);
                        msEncrypt.Write(descsp.IV, 0, descsp.IV.Length);
                        using (var csEncrypt = new CryptoStream(msEncrypt, desEncryptor, CryptoStreamMode.Write)) {
                            //конвертируем строку в байтовый массив, используя кодировку по умолчанию И шифруем его;
                            var workBuffer = Encoding.Default.GetBytes(inputText);
                            csEncrypt.Write(workBuffer, 0, workBuffer.Length);
                            // The padded final block is written only here, so ToArray must come
                            // after this call.
                            csEncrypt.FlushFinalBlock();
                            retVal = Convert.ToBase64String(msEncrypt.ToArray());
                        }
                    }
                }
            }
        }

        return retVal;
    }

    public static string Decrypt(string inputText, string password) {
        if (string.IsNullOrEmpty(inputText) || string.IsNullOrEmpty(password)) {
            return string.Empty;
        }

        string retVal = null;
        using (var pdb = new Rfc2898DeriveBytes(password, SaltBytes)) {
            //используем объект MemoryStream, как источник данных для объекта CryptoStream
            using (var ms = new MemoryStream(Convert.FromBase64String(inputText))) {
                using (var descsp = new DESCryptoServiceProvider()) {
                    descsp.Key = pdb.GetBytes(descsp.KeySize / 8); //создаем ключ и пароль
                    // Reading the IV here leaves the stream positioned at the ciphertext for the
                    // CryptoStream.
                    descsp.IV = ReadByteArray(ms);
                    using (var desDecryptor = descsp.CreateDecryptor(descsp.Key, descsp.IV)) { //создаем объект дешифрования
                        //используем источник данных CryptoStream
                        using (var sr = new StreamReader(new CryptoStream(ms, desDecryptor, CryptoStreamMode.Read))) {
                            //читаем расшифрованные данные
                            retVal = sr.ReadToEnd();
                        }
                    }
                }
            }
        }

        return retVal;
    }

    private static byte[] ReadByteArray(Stream s) {
        var rawLength = new byte[sizeof(int)];
        // Input shorter than four bytes fails here.
        if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length) {
            throw new SystemException("Stream did not contain properly formatted byte array");
        }

        // The prefix sets the buffer size, for example 8 for a DES IV.
        var buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
        if (s.Read(buffer, 0, buffer.Length) != buffer.Length) {
            throw new SystemException("Did not read byte array properly");
        }

        return buffer;
    }

    /// <summary>
    /// Changing the salt changes the derived key, so text encrypted earlier would no longer
    /// decrypt.
    /// </summary>
    private static readonly byte[] SaltBytes = Encoding.ASCII.GetBytes(@"abracadabrakjhfgjklkjsdfghjkl;&hjgfhgfdretounodji");
}
