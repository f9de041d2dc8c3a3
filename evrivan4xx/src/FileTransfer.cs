using System;
using System.IO;
using System.Net;

/// <summary>
/// A GET of Length bytes from Offset of an object into a local file. The bytes first go to a
/// partial file (PartialPath), which the subclasses check and move into place.
/// </summary>
internal abstract class FileTransfer : FileTransferBase
{
    public string FilePath;

    public long Offset;

    public long Length;

    public long WriteOffset;

    public HashDigest ExpectedHash = HashDigest.Empty;

    public string RequestMethod;

    public Uri RequestUri;

    protected FileTransfer(ClientCredentials credentials, StorageOptions options, string bucket, string key, long size) : base(credentials, options, bucket, key)
    {
        ContentLength = size;
        Length = size;
    }

    /// <summary>
    /// The partial file the bytes are written to before they are checked and moved.
    /// </summary>
    protected virtual string PartialPath
    {
        get
        {
            return FilePath + ".part";
        }
    }

    public static string GetPartialPath(string path, long offset, long length)
    {
        return path + "." + offset + "-" + length + ".part";
    }

    /// <summary>
    /// Free space on the volume of path is at least length.
    /// </summary>
    public static bool CanStore(string path, long length)
    {
        return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace >= length;
    }

    public virtual void RemovePartialFile()
    {
    }

    /// <summary>
    /// Drops what an earlier attempt left behind.
    /// </summary>
    protected void PrepareTarget()
    {
        RemovePartialFile();
    }

    protected void PrepareTransfer()
    {
        Prepare();
        _totalBytesToTransfer = Length;
    }

    /// <summary>
    /// The request asks for bytes Offset to Offset + Length - 1; an empty range asks for nothing,
    /// since S3 refuses a range on an empty object.
    /// </summary>
    protected override HttpWebRequest CreateRequest(string method, string resource)
    {
        HttpWebRequest request = base.CreateRequest(method, resource);
        if (Length > 0)
        {
            request.AddRange(Offset, Offset + Length - 1);
        }
        RequestMethod = request.Method;
        RequestUri = request.RequestUri;
        return request;
    }

    /// <summary>
    /// Throws when the file's first length bytes do not give the expected digest; an empty
    /// expected digest is not checked.
    /// </summary>
    protected void VerifyHash(HashDigest expected, string path, long length, bool delete)
    {
        if (HashDigest.IsNullOrEmpty(expected))
        {
            return;
        }
        HashDigest actual;
        using (FileStream stream = PathUtils.CreateReadStream(path))
        {
            actual = ComputeVersionedHash(expected.AlgorithmId, stream, length);
        }
        if (!actual.MatchesBytes(expected))
        {
            if (delete)
            {
                PathUtils.DeleteFileWithRetry(path);
            }
            throw new Exception("Hash mismatch: " + path);
        }
    }

    protected void LogInfo(string m)
    {
        AppLogger.LogInfo(m);
    }

    protected void LogTrace(string m)
    {
        AppLogger.LogVerbose(m);
    }
}
