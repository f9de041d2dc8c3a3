using Xunit;

public class CipherTests
{
    // A password with letters past Latin-1 encrypts and decrypts like a Latin-1 one.
    [Fact]
    public void Cipher_takes_passwords_beyond_Latin_1()
    {
        var cipher = System.Reflection.Assembly.LoadFrom(Sandbox.Exe).GetType("AesGcmCipher", true);
        foreach (var password in new[] { "pässwort", "пароль" })
        {
            var sealedText = cipher.GetMethod("Encrypt").Invoke(null, new object[] { "secret", password });
            Assert.Equal("secret", cipher.GetMethod("Decrypt").Invoke(null, new object[] { sealedText, password }));
        }
    }
}
