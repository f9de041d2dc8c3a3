using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

internal static class SaltedAesCipher
{
    public static string Encrypt(string plainText, string password)
    {
        if (string.IsNullOrEmpty(plainText))
        {
            throw new ArgumentNullException(StringTable.bi(8016));
        }

        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentNullException(StringTable.bi(8058));
        }

        string result = null;
        var keyDerivation = new Rfc2898DeriveBytes(password, Salt);
        try
        {
            var aes = new RijndaelManaged();
            try
            {
                aes.Key = keyDerivation.GetBytes(aes.KeySize / 8);
                var encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                try
                {
                    var output = new MemoryStream();
                    try
                    {
                        output.Write(BitConverter.GetBytes(aes.IV.Length), 0, 4);
                        output.Write(aes.IV, 0, aes.IV.Length);
                        var cryptoStream = new CryptoStream(output, encryptor, CryptoStreamMode.Write);
                        byte[] plainBytes = Encoding.Default.GetBytes(plainText);
                        cryptoStream.Write(plainBytes, 0, plainBytes.Length);
                        cryptoStream.FlushFinalBlock();
                        result = Convert.ToBase64String(output.ToArray());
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
                if (aes != null)
                {
                    aes.Dispose();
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

        return result;
    }

    public static string Decrypt(string cipherText, string password)
    {
        if (string.IsNullOrEmpty(cipherText))
        {
            throw new ArgumentNullException(StringTable.bi(6676));
        }

        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentNullException(StringTable.bi(6760));
        }

        string result = null;
        var keyDerivation = new Rfc2898DeriveBytes(password, Salt);
        try
        {
            var input = new MemoryStream(Convert.FromBase64String(cipherText));
            try
            {
                var aes = new RijndaelManaged();
                try
                {
                    aes.Key = keyDerivation.GetBytes(aes.KeySize / 8);
                    aes.IV = ReadIv(input);
                    var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                    try
                    {
                        result = new StreamReader(new CryptoStream(input, decryptor, CryptoStreamMode.Read)).ReadToEnd();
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
                    if (aes != null)
                    {
                        aes.Dispose();
                    }
                }
            }
            finally
            {
                if (input != null)
                {
                    input.Dispose();
                }
            }

            return result;
        }
        finally
        {
            if (keyDerivation != null)
            {
                keyDerivation.Dispose();
            }
        }
    }

    private static byte[] ReadIv(Stream stream)
    {
        byte[] lengthBytes = new byte[4];
        if (stream.Read(lengthBytes, 0, lengthBytes.Length) != lengthBytes.Length)
        {
            throw new SystemException(StringTable.bi(6235));
        }

        byte[] iv = new byte[BitConverter.ToInt32(lengthBytes, 0)];
        if (stream.Read(iv, 0, iv.Length) != iv.Length)
        {
            throw new SystemException(StringTable.bi(6042));
        }

        return iv;
    }

    private static readonly byte[] Salt = Encoding.ASCII.GetBytes(StringTable.bi(6108));
}
