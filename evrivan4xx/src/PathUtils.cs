/*
 * Wraps file and directory operations so that each one first normalizes its path text and then
 * picks one of two routes by the normalized length. Paths shorter than MaxShortPathLength go
 * through System.IO. Longer ones get an extended prefix from GetExtendedPath and go to
 * NativeFileApi calls, whose failures become exceptions or false to match the System.IO branch.
 * NormalizePath is the shared first step: it unifies separators, escapes stray colons and invalid
 * characters, collapses doubled separators while keeping a UNC lead, and expands short names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security;
using System.ComponentModel;
using System.Runtime.ConstrainedExecution;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices.ComTypes;

internal static class PathUtils
{
    /// <summary>
    /// Normalized lengths below this use System.IO, and lengths at or above it use NativeFileApi
    /// with an extended prefix, so a 247-character path takes the managed branch and a
    /// 248-character one the native branch.
    /// </summary>
    private const int MaxShortPathLength = 248;

    /// <summary>
    /// Both halves are normalized together, so separators across the join are handled once, and
    /// leading and trailing separators are trimmed off the result; for example "a\" and "b\" give
    /// "a\b".
    /// </summary>
    public static string Combine(string path1, string path2)
    {
        string path1rel = NormalizePath(path1).Trim(new char[] { Path.DirectorySeparatorChar });
        string path = NormalizePath(path1rel + Path.DirectorySeparatorChar + path2).Trim(new char[] { Path.DirectorySeparatorChar });
        // Trimming removed a UNC path's leading "\\", so it is put back when path1 had it:
        // "\\srv\share" with "x" becomes "srv\share\x" and then "\\srv\share\x".
        if (path1.StartsWith(NetworkPathPrefix) && !path.StartsWith(NetworkPathPrefix))
        {
            path = path.Insert(0, NetworkPathPrefix);
        }
        return path;
    }

    /// <summary>
    /// Returns null when there is no parent: Path.GetDirectoryName gives null for a root on the
    /// short branch, and the long branch gives null when the last separator is missing or sits at
    /// index 0. HasReparsePointAncestor relies on that null to stop.
    /// </summary>
    public static string GetParentDirectory(string path)
    {
        string normalizedPath = NormalizePath(path);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return Path.GetDirectoryName(normalizedPath);
        }
        var lastIndexOf = normalizedPath.LastIndexOf(Path.DirectorySeparatorChar);
        if (lastIndexOf <= 0)
            return null;
        return normalizedPath.Substring(0, lastIndexOf);
    }

    /// <summary>
    /// Returns true at once if the directory exists. If a direct create fails, the parent is built
    /// recursively first and the create is retried, and the recursion ends with false at a path
    /// with no separator past index 0. On the short branch Directory.CreateDirectory already makes
    /// parents and throws rather than returning false, so the recursive step is reached from the
    /// native branch.
    /// </summary>
    public static bool CreateDirectoryTree(string path)
    {
        if (DirectoryExists(path))
        {
            return true;
        }
        if (CreateDirectory(path))
        {
            return true;
        }

        int lastIndexOf = path.LastIndexOf(Path.DirectorySeparatorChar);
        if (lastIndexOf <= 0)
            return false;
        if (!CreateDirectoryTree(path.Substring(0, lastIndexOf))) return false;

        return CreateDirectory(path);
    }

    public static bool CreateDirectory(string path)
    {
        string normalizedPath = NormalizePath(path);
        if (DirectoryExists(normalizedPath))
        {
            return true;
        }
        // The native call returns false on failure, for example when a parent is missing, and
        // CreateDirectoryTree handles that by building the parents first.
        if (normalizedPath.Length >= MaxShortPathLength)
        {
            return NativeFileApi.CreateDirectory(GetExtendedPath(normalizedPath), IntPtr.Zero);
        }
        // Directory.CreateDirectory returns a DirectoryInfo or throws, so this branch yields true
        // or an exception, never false.
        return System.IO.Directory.CreateDirectory(normalizedPath) != null;
    }

    public static bool DirectoryExists(string path)
    {
        string normalizedPath = NormalizePath(path);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return System.IO.Directory.Exists(normalizedPath);
        }
        // uint.MaxValue is the native failure value, so a missing or unreadable path gives false
        // rather than an exception; otherwise the Directory bit decides.
        uint dwAttrs = NativeFileApi.GetFileAttributes(GetExtendedPath(normalizedPath));
        return (dwAttrs != uint.MaxValue) && ((dwAttrs & (uint)System.IO.FileAttributes.Directory) != 0);
    }

    public static bool FileExists(string file)
    {
        string normalizedPath = NormalizePath(file);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return System.IO.File.Exists(normalizedPath);
        }
        uint dwAttrs = NativeFileApi.GetFileAttributes(GetExtendedPath(normalizedPath));
        // A directory does not count, as with File.Exists on the short-path branch.
        return (dwAttrs != uint.MaxValue) && (dwAttrs != 0) && ((dwAttrs & (uint)System.IO.FileAttributes.Directory) == 0);
    }

    /// <summary>
    /// Checks the string as given for a leading "\\", without normalizing it first.
    /// </summary>
    public static bool IsNetworkPath(string path)
    {
        return path.StartsWith(NetworkPathPrefix);
    }

    /// <summary>
    /// Walks upward from the parent of path, so path itself is not checked, until
    /// GetParentDirectory returns null at the root. Each ancestor's attributes come from
    /// GetFileAttributes, which throws if one cannot be read.
    /// </summary>
    public static bool HasReparsePointAncestor(string path)
    {
        var dir = GetParentDirectory(path);

        while (dir != null)
        {
            if (PathUtils.GetFileAttributes(dir).HasFlag(System.IO.FileAttributes.ReparsePoint))
            {
                return true;
            }

            dir = GetParentDirectory(dir);
        }

        return false;
    }

    public static string GetFileExtension(string path)
    {
        string normalizedPath = NormalizePath(path);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return Path.GetExtension(normalizedPath);
        }

        // Only a dot after the last separator starts the extension, so a dot in a directory name
        // is not taken for one.
        int lastIndexOf = normalizedPath.LastIndexOf('.');
        // With no dot, or a dot only at index 0, the result is String.Empty; otherwise the result
        // includes the dot, for example ".txt".
        if (lastIndexOf <= 0 || lastIndexOf < normalizedPath.LastIndexOf(Path.DirectorySeparatorChar))
            return String.Empty;
        return normalizedPath.Substring(lastIndexOf, normalizedPath.Length - lastIndexOf);
    }

    public static string GetFileName(string path)
    {
        string normalizedPath = NormalizePath(path);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return Path.GetFileName(normalizedPath);
        }

        // The long branch takes the text after the last separator as the name, and a path with no
        // separator past index 0 raises a plain Exception.
        int lastIndexOf = normalizedPath.LastIndexOf(Path.DirectorySeparatorChar);
        if (lastIndexOf <= 0)
            throw new Exception("Invalid Filename");
        return normalizedPath.Substring(lastIndexOf + 1, normalizedPath.Length - lastIndexOf - 1);
    }

    public static long GetFileLength(string File)
    {
        string normalizedPath = NormalizePath(File);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return new FileInfo(normalizedPath).Length;
        }
        // The handle is opened only to query the size and is closed once GetFileSizeEx succeeds;
        // an invalid handle raises Win32Exception before any query.
        SafeFileHandle fileHandle = NativeFileApi.CreateFile(GetExtendedPath(normalizedPath), NativeFileApi.FileAccess.Read, FileShare.Read, IntPtr.Zero,
            FileMode.Open, System.IO.FileAttributes.Normal, IntPtr.Zero);
        if (fileHandle.IsInvalid)
        {
            throw new System.ComponentModel.Win32Exception("CreateFile");
        }

        long fileSize;
        if (!NativeFileApi.GetFileSizeEx(fileHandle, out fileSize))
        {
            throw new System.ComponentModel.Win32Exception("GetFileSizeEx");
        }
        fileHandle.Close();

        return fileSize;
    }

    public static DateTime GetLastWriteTime(string File)
    {
        string normalizedPath = NormalizePath(File);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return new FileInfo(normalizedPath).LastWriteTime;
        }
        SafeFileHandle fileHandle = NativeFileApi.CreateFile(GetExtendedPath(normalizedPath), NativeFileApi.FileAccess.Read, FileShare.Read, IntPtr.Zero,
            FileMode.Open, System.IO.FileAttributes.Normal, IntPtr.Zero);
        
        if (fileHandle.IsInvalid)
        {
            throw new System.ComponentModel.Win32Exception("CreateFile");
        }

        NativeFileApi.FileTimeParts lpCreationTime = new NativeFileApi.FileTimeParts();
        NativeFileApi.FileTimeParts lpLastModifiedTime = new NativeFileApi.FileTimeParts();
        if (!NativeFileApi.GetFileTime(fileHandle, ref lpCreationTime, IntPtr.Zero, ref lpLastModifiedTime))
        {
            throw new System.ComponentModel.Win32Exception("GetFileTime");
        }

        // The file time arrives as two 32-bit halves: the high part shifted left 32 bits, OR the
        // low part, gives the 100-nanosecond count, so high 1 and low 0 give 4294967296.
        // FromFileTime converts to local time, as FileInfo.LastWriteTime does on the short branch.
        DateTime lastModifiedTime = DateTime.FromFileTime(((long)lpLastModifiedTime.dwHighDateTime << 32) | lpLastModifiedTime.dwLowDateTime);
        fileHandle.Close();

        return lastModifiedTime;
    }

    public static System.IO.FileAttributes GetFileAttributes(string path)
    {
        string normalizedPath = NormalizePath(path);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return System.IO.File.GetAttributes(normalizedPath);
        }

        // On failure the native value is uint.MaxValue, which would read as every flag set; it is
        // reported as an error instead, as File.GetAttributes does on the short-path branch.
        uint dwAttrs = NativeFileApi.GetFileAttributes(GetExtendedPath(normalizedPath));
        if (dwAttrs == uint.MaxValue)
        {
            throw new System.ComponentModel.Win32Exception("GetFileAttributes");
        }
        return (System.IO.FileAttributes)(int)dwAttrs;
    }

    /// <summary>
    /// OpenOrCreate does not truncate, so bytes of an existing file beyond what the caller writes
    /// stay in place. Other handles may read while the stream is open but not write. The caller
    /// owns the returned stream, and disposing it also closes the native handle on the long branch.
    /// </summary>
    public static FileStream CreateWriteStream(string file)
    {
        string normalizedPath = NormalizePath(file);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return new FileStream(normalizedPath,FileMode.OpenOrCreate,FileAccess.Write,FileShare.Read);
        }
        SafeFileHandle fileHandle = NativeFileApi.CreateFile(GetExtendedPath(normalizedPath), NativeFileApi.FileAccess.Write, FileShare.Read, 
            IntPtr.Zero, FileMode.OpenOrCreate, System.IO.FileAttributes.Normal, IntPtr.Zero);
        if (fileHandle.IsInvalid)
        {
            throw new Win32Exception();
        }

        return new FileStream(fileHandle, System.IO.FileAccess.Write);
    }

    /// <summary>
    /// Opens an existing file only; FileShare.ReadWrite lets other handles keep writing while it is
    /// read. As with CreateWriteStream, disposing the stream releases the handle.
    /// </summary>
    public static FileStream CreateReadStream(string file)
    {
        string normalizedPath = NormalizePath(file);
        if (normalizedPath.Length < MaxShortPathLength)
        {
            return new FileStream(normalizedPath,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
        }
        SafeFileHandle fileHandle = NativeFileApi.CreateFile(GetExtendedPath(normalizedPath), NativeFileApi.FileAccess.Read, FileShare.ReadWrite,
            IntPtr.Zero, FileMode.Open, System.IO.FileAttributes.Normal, IntPtr.Zero);
        if (fileHandle.IsInvalid)
        {
            throw new Win32Exception();
        }

        return new FileStream(fileHandle, System.IO.FileAccess.Read);
    }

    /// <summary>
    /// Retries once after one second on IOException, or when the native branch reports failure.
    /// A second failure goes to the caller.
    /// </summary>
    public static void DeleteFileWithRetry(string file)
    {
        try
        {
            if (!PathUtils.TryDeleteFile(file)) throw new IOException("DeleteFile " + file);
        }
        catch (IOException)
        {
            System.Threading.Thread.Sleep(1000);
            if (!PathUtils.TryDeleteFile(file)) throw new IOException("DeleteFile " + file);
        }
    }

    /// <summary>
    /// Only the native branch can return false; File.Delete signals failure by throwing, so the
    /// short branch returns true or throws.
    /// </summary>
    public static bool TryDeleteFile(string file)
    {
        string normalizedPath = NormalizePath(file);
        if (normalizedPath.Length >= MaxShortPathLength)
        {
            return NativeFileApi.DeleteFile(GetExtendedPath(normalizedPath));
        }
        System.IO.File.Delete(normalizedPath);
        return true;
    }

    /// <summary>
    /// Replaces any existing newFile: it is deleted first because File.Move fails when the
    /// destination exists. A long source or destination sends the whole move through the native
    /// call, with both paths extended.
    /// </summary>
    public static void MoveFile(string file, string newFile)
    {
        if (FileExists(newFile)) DeleteFileWithRetry(newFile);

        string normalizedPath = NormalizePath(file);
        string newPathNormalized = NormalizePath(newFile);

        if (normalizedPath.Length >= MaxShortPathLength || newPathNormalized.Length >= MaxShortPathLength)
        {
            // A failed long-path move raises an error, as File.Move does on the short-path branch.
            if (!NativeFileApi.MoveFile(GetExtendedPath(normalizedPath), GetExtendedPath(newPathNormalized)))
            {
                throw new System.ComponentModel.Win32Exception("MoveFile");
            }
            return;
        }

        try
        {
            System.IO.File.Move(normalizedPath, newPathNormalized);
        }
        catch (IOException)
        {
            // The destination is checked and deleted again in case it reappeared, and the move is
            // tried once more; a second failure goes to the caller.
            if (PathUtils.FileExists(newFile))
                DeleteFileWithRetry(newFile);

            System.IO.File.Move(normalizedPath, newPathNormalized);
        }
    }

    /// <summary>
    /// Each step feeds the next: alternate separators become DirectorySeparatorChar, then colons,
    /// doubled separators and invalid characters are rewritten, and last ToLongPathName expands
    /// short names. Methods here test the length of this result, not of the raw path, against
    /// MaxShortPathLength.
    /// </summary>
    public static string NormalizePath(string path)
    {
        var normalizedPath = ReplaceAltSeparators(path);
        // Every colon after index 1 becomes "%3A", while a drive colon at index 1 is left alone:
        // "C:\a:b" becomes "C:\a%3Ab". The loop ends because the inserted text contains no colon.
        if (normalizedPath.Length > 2 && normalizedPath.LastIndexOf(':') > 1)
        {
            int cPos;
            while ((cPos = normalizedPath.LastIndexOf(':')) > 1)
            {
                normalizedPath = normalizedPath.Remove(cPos, 1);
                normalizedPath = normalizedPath.Insert(cPos, "%3A");
            }
        }

        // A single Replace pass collapses pairs only, so "///" becomes "//". A UNC path's leading
        // "\\" collapses as well and is put back afterwards.
        bool isNetworkPath = normalizedPath.StartsWith(NetworkPathPrefix);
        if (normalizedPath.Contains("//"))
            normalizedPath = normalizedPath.Replace("//", "/");

        if (normalizedPath.Contains(@"\\"))
            normalizedPath = normalizedPath.Replace(@"\\", @"\");

        if (isNetworkPath && !normalizedPath.StartsWith(NetworkPathPrefix))
            normalizedPath = normalizedPath.Insert(0, @"\");

        // A string with no invalid path characters skips the loop. Otherwise each such character
        // is URL-encoded and upper-cased, so lowercase hex such as "%3c" becomes "%3C".
        if (-1 == normalizedPath.IndexOfAny(Path.GetInvalidPathChars()))
            return ToLongPathName(normalizedPath);

        foreach (char c in Path.GetInvalidPathChars())
        {
            if (-1 != normalizedPath.IndexOf(c))
            {
                string invalidChar = new string(c, 1);
                string invalidCharEncodedHexaDecimalCapitalized = System.Text.Encoding.ASCII.GetString(System.Web.HttpUtility.UrlEncodeToBytes(invalidChar)).ToUpper();
                normalizedPath = normalizedPath.Replace(invalidChar, invalidCharEncodedHexaDecimalCapitalized);
            }
        }

        return ToLongPathName(normalizedPath);
    }

    /// <summary>
    /// Paths without a separator are returned as they are. GetLongPathName expands short 8.3
    /// components into long names, and when it returns 0 or less, for example for a path that does
    /// not exist, the normalized text is kept.
    /// </summary>
    private static string ToLongPathName(string normalizedPath)
    {
        if (!normalizedPath.Contains(Path.DirectorySeparatorChar)) return normalizedPath;
        System.Text.StringBuilder buffer = new System.Text.StringBuilder(32767);
        var len = NativeFileApi.GetLongPathName(normalizedPath, buffer, buffer.Capacity);
        if (len <= 0) return normalizedPath;
        return buffer.ToString();
    }

    /// <summary>
    /// On a UNC path, every leading copy of the first character of PathNormalizer.UncPrefix is
    /// trimmed before NativeFileApi.UncLongPathPrefix is prepended; other paths just get
    /// NativeFileApi.LongPathPrefix.
    /// </summary>
    private static string GetExtendedPath(string path)
    {
        if (IsNetworkPath(path))
            return NativeFileApi.UncLongPathPrefix + path.TrimStart(PathNormalizer.UncPrefix[0]);
        return NativeFileApi.LongPathPrefix + path;
    }

    /// <summary>
    /// Every occurrence of the first character of PathNormalizer.AltSeparator is swapped for
    /// DirectorySeparatorChar; the IndexOf check skips the Replace when the string is absent.
    /// </summary>
    private static string ReplaceAltSeparators(string path)
    {
        if (path.IndexOf(PathNormalizer.AltSeparator) >= 0)
            return path.Replace(PathNormalizer.AltSeparator[0], Path.DirectorySeparatorChar);
        return path;
    }

    /// <summary>
    /// Static field initializers run before any static method of the class, so this is set even
    /// though it is declared after its uses.
    /// </summary>
    private static readonly string NetworkPathPrefix = @"\\";
}
