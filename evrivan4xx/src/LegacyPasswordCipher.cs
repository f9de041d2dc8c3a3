using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class LegacyPasswordCipher
{
    public static string Encrypt(string plainText, string password)
    {
        if (string.IsNullOrEmpty(plainText) || string.IsNullOrEmpty(password))
        {
            return null;
        }

        var aes = new RijndaelManaged();
        try
        {
            byte[] plainBytes = Encoding.Unicode.GetBytes(plainText);
            var salt = Encoding.ASCII.GetBytes(password.Length.ToString());
            {
                var keyDerivation = new PasswordDeriveBytes(password, salt);
                try
                {
                    var encryptor = aes.CreateEncryptor(keyDerivation.GetBytes(32), keyDerivation.GetBytes(16));
                    try
                    {
                        var output = new MemoryStream();
                        try
                        {
                            var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
                            cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                            cryptoStream.FlushFinalBlock();
                            return Convert.ToBase64String(output.ToArray());
                        }
                        finally
                        {
                            if (output != null)
                            {
                                output.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (encryptor != null)
                        {
                            encryptor.Dispose();
                        }
                    }
                }
                finally
                {
                    if (keyDerivation != null)
                    {
                        keyDerivation.Dispose();
                    }
                }
            }
        }
        finally
        {
            if (aes != null)
            {
                aes.Dispose();
            }
        }
    }

    public static string Decrypt(string cipherText, string password)
    {
        string result = null;
        try
        {
            if (string.IsNullOrEmpty(cipherText) || string.IsNullOrEmpty(password))
            {
                return result;
            }

            var aes = new RijndaelManaged();
            try
            {
                byte[] cipherBytes = Convert.FromBase64String(cipherText);
                var salt = Encoding.ASCII.GetBytes(password.Length.ToString());
                {
                    var keyDerivation = new PasswordDeriveBytes(password, salt);
                    try
                    {
                        var decryptor = aes.CreateDecryptor(keyDerivation.GetBytes(32), keyDerivation.GetBytes(16));
                        try
                        {
                            var input = new MemoryStream(cipherBytes);
                            try
                            {
                                var cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
                                byte[] plainBytes = new byte[cipherBytes.Length];
                                var bytesRead = cryptoStream.Read(plainBytes, 0, plainBytes.Length);
                                if (bytesRead > 0)
                                {
                                    result = Encoding.Unicode.GetString(plainBytes, 0, bytesRead);
                                }
                            }
                            finally
                            {
                                if (input != null)
                                {
                                    input.Dispose();
                                }
                            }
                        }
                        finally
                        {
                            if (decryptor != null)
                            {
                                decryptor.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (keyDerivation != null)
                        {
                            keyDerivation.Dispose();
                        }
                    }
                }
            }
            finally
            {
                if (aes != null)
                {
                    aes.Dispose();
                }
            }
        }
        catch (CryptographicException)
        {
        }

        return result;
    }
}
