using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// The kernel32 file calls PathUtils makes (long paths, GetLongPathName), done with the framework's
/// own file classes, as this host has no kernel32: its paths need no long-path prefix and have no
/// short 8.3 names. Failures are reported as the native calls report them.
/// </summary>
internal static class NativeFileApi
{
    public enum FileAccess
    {
        Read,
        Write
    }

    /// <summary>FILETIME: 100-ns ticks since 1601 (UTC) in two halves.</summary>
    public struct FileTimeParts
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    public static readonly string LongPathPrefix = string.Empty;
    /// <summary>PathUtils trims a UNC path's leading separators before adding this prefix.</summary>
    public static readonly string UncLongPathPrefix = @"\\";

    /// <summary>The stream behind each handle that CreateFile gave, kept as long as the handle.</summary>
    static readonly ConditionalWeakTable<SafeFileHandle, FileStream> s_streams = new ConditionalWeakTable<SafeFileHandle, FileStream>();

    public static bool Is64BitProcess()
    {
        return Environment.Is64BitProcess;
    }

    public static bool CreateDirectory(string path, IntPtr securityAttributes)
    {
        Directory.CreateDirectory(path);
        return true;
    }

    /// <summary>uint.MaxValue (INVALID_FILE_ATTRIBUTES) when nothing is at the path.</summary>
    public static uint GetFileAttributes(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return uint.MaxValue;
        return (uint)File.GetAttributes(path);
    }

    public static SafeFileHandle CreateFile(string path, FileAccess access, FileShare share, IntPtr securityAttributes,
                                            FileMode mode, FileAttributes attributes, IntPtr template)
    {
        var stream = new FileStream(path, mode, access == FileAccess.Read ? System.IO.FileAccess.Read : System.IO.FileAccess.Write, share);
        s_streams.Add(stream.SafeFileHandle, stream);
        return stream.SafeFileHandle;
    }

    public static bool GetFileSizeEx(SafeFileHandle handle, out long size)
    {
        FileStream stream;
        size = 0;
        if (!s_streams.TryGetValue(handle, out stream))
            return false;
        size = stream.Length;
        return true;
    }

    public static bool GetFileTime(SafeFileHandle handle, ref FileTimeParts creationTime, IntPtr lastAccessTime, ref FileTimeParts lastWriteTime)
    {
        FileStream stream;
        if (!s_streams.TryGetValue(handle, out stream))
            return false;
        creationTime = ToParts(File.GetCreationTimeUtc(stream.Name).ToFileTimeUtc());
        lastWriteTime = ToParts(File.GetLastWriteTimeUtc(stream.Name).ToFileTimeUtc());
        return true;
    }

    static FileTimeParts ToParts(long fileTime)
    {
        return new FileTimeParts { dwLowDateTime = (uint)fileTime, dwHighDateTime = (uint)(fileTime >> 32) };
    }

    public static bool DeleteFile(string path)
    {
        if (!File.Exists(path))
            return false;
        try
        {
            File.Delete(path);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool MoveFile(string source, string target)
    {
        try
        {
            File.Move(source, target);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The long form of an existing path, which here is the path itself; 0 when nothing is there.
    /// </summary>
    public static int GetLongPathName(string path, StringBuilder buffer, int bufferLength)
    {
        if (!File.Exists(path) && !Directory.Exists(path))
            return 0;
        buffer.Clear().Append(path);
        return path.Length;
    }
}
