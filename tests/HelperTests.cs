using System;
using System.ComponentModel;
using System.IO;
using Xunit;
using static ServiceHost;

/// <summary>
/// Rules of the service's own helpers that its work rests on: the path helpers behind the temp,
/// data and download files, and the password cipher.
/// </summary>
public class HelperTests
{
    // A network root keeps its "\\"; on long paths (the native branch) a failed move, delete or
    // attribute read is reported instead of taken for success.
    [Fact]
    public void PathHelpersKeepNetworkRootsAndReportLongPathFailures()
    {
        Assert.Equal(@"\\server\share\a", Call("PathUtils", "NormalizePath", @"\\server\share\a"));

        string root = Path.Combine(Path.GetTempPath(), "evrivan-path-" + Guid.NewGuid().ToString("N"));
        string folder = Path.Combine(root, new string('a', 150), new string('b', 150));
        Directory.CreateDirectory(folder);
        try
        {
            Assert.Throws<Win32Exception>(() => Call("PathUtils", "MoveFile", Path.Combine(folder, "missing"), Path.Combine(folder, "moved")));
            Assert.Throws<IOException>(() => Call("PathUtils", "DeleteFileWithRetry", folder));
            Assert.True(Directory.Exists(folder));
            Assert.Throws<Win32Exception>(() => Call("PathUtils", "HasReparsePointAncestor", Path.Combine(folder, "missing", "c", "f.txt")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    // A password with letters past Latin-1 encrypts and decrypts like a Latin-1 one.
    [Fact]
    public void CipherTakesPasswordsBeyondLatin1()
    {
        foreach (var password in new[] { "pässwort", "пароль" })
            Assert.Equal("secret", Call("AesGcmCipher", "Decrypt", Call("AesGcmCipher", "Encrypt", "secret", password), password));
    }
}
