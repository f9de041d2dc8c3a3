using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// One open handle of a drive file, kept in a GCHandle while the driver holds it; once closed with
/// changes, the same object is the queued upload of that file. Path is the key in the bucket, and
/// TempFilePath the local file in the drive's data folder that holds what the handle wrote (after
/// the merge on close, the whole content to upload). accountPath and bucket name the account and
/// bucket the file lives in; the upload queue knows them already, so they are not kept.
/// </summary>
internal sealed class OpenFileContext
{
    public string Path;

    public string TempFilePath;

    /// <summary>
    /// Set for handles opened on a file of the index, which has a remote copy.
    /// </summary>
    public bool IsExisting;

    public bool IsModified;

    public bool SizeChanged;

    public bool IsUnavailable;

    public bool IsUploading;

    /// <summary>
    /// -1 until the remote size has been looked up.
    /// </summary>
    public long RemoteSize = -1L;

    public DateTime LastWriteTime = DateTime.Now;

    public readonly List<ByteRange> WrittenRanges = new List<ByteRange>();

    public UploadTransfer Transfer;

    public ResponseSession RangeCache;

    public readonly object MemorySync = new object();

    public readonly object CacheSync = new object();

    private FileStream localStream;

    public OpenFileContext(string accountPath, string bucket, string path, string tempFilePath)
    {
        Path = path;
        TempFilePath = tempFilePath;
    }

    /// <summary>
    /// True once the handle has opened its temp file (at its first write or resize): its own writes
    /// are then there to be read back and merged.
    /// </summary>
    public bool IsTempFileOpen
    {
        get { return null != localStream; }
    }

    public bool HasTransfer
    {
        get { return null != Transfer; }
    }

    /// <summary>
    /// The temp file, opened (and created if missing) on first use and kept open until Detach.
    /// </summary>
    public FileStream LocalStream
    {
        get
        {
            if (null == localStream)
            {
                localStream = new FileStream(TempFilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            }
            return localStream;
        }
    }

    /// <summary>
    /// The length of the local content: of the open stream, else of the temp file, 0 when there is
    /// none.
    /// </summary>
    public long Size
    {
        get
        {
            if (null != localStream)
            {
                return localStream.Length;
            }
            return File.Exists(TempFilePath) ? new FileInfo(TempFilePath).Length : 0L;
        }
    }

    /// <summary>
    /// The handle is closed: its open response is released and its writes are flushed to the temp
    /// file, which stays open for the merge that may follow.
    /// </summary>
    public void Close()
    {
        ReleaseCache();
        if (null != localStream)
        {
            localStream.Flush();
        }
    }

    public void ReleaseCache()
    {
        lock (CacheSync)
        {
            if (null != RangeCache)
            {
                RangeCache.Release();
                RangeCache = null;
            }
        }
    }

    /// <summary>
    /// Closes the temp file, which from then on stands alone (for the upload queue to send).
    /// </summary>
    public void Detach()
    {
        if (null != localStream)
        {
            localStream.Close();
            localStream = null;
        }
    }

    public void DeleteTempFile()
    {
        Detach();
        File.Delete(TempFilePath);
    }

    public void ResetRanges()
    {
        WrittenRanges.Clear();
    }
}
