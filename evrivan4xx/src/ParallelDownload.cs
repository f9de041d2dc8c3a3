using System;
using System.IO;
using System.Threading.Tasks;

/// <summary>
/// Downloads a whole object into localPath as parallel ranged GETs (RangeDownload), one partial
/// file per range, then joins the partial files in order.
/// </summary>
internal sealed class ParallelDownload : ClientBase
{
    private readonly long size;

    private readonly string localPath;

    private readonly int ranges;

    /// <summary>
    /// ranges is the number of parallel ranges; 0 takes one per processor.
    /// </summary>
    public ParallelDownload(ClientCredentials credentials, StorageOptions options, string bucket, string key, long size, string localPath, int ranges) : base(credentials, options)
    {
        Bucket = bucket;
        Key = key;
        this.size = size;
        this.localPath = localPath;
        this.ranges = (ranges > 0) ? ranges : Environment.ProcessorCount;
    }

    public override void Execute()
    {
        if (IsCancelled)
        {
            return;
        }
        long rangeLength = (size + ranges - 1) / ranges;
        RangeDownload[] parts = new RangeDownload[(size + rangeLength - 1) / rangeLength];
        for (int index = 0; index < parts.Length; index++)
        {
            long offset = index * rangeLength;
            parts[index] = new RangeDownload(Credentials, Options, Bucket, Key, size, localPath, offset, Math.Min(rangeLength, size - offset));
        }
        Parallel.ForEach(parts, part => part.Execute());
        using (FileStream target = PathUtils.CreateWriteStream(localPath))
        {
            target.SetLength(0);
            foreach (RangeDownload part in parts)
            {
                string partialPath = FileTransfer.GetPartialPath(localPath, part.Offset, part.Length);
                using (FileStream partial = PathUtils.CreateReadStream(partialPath))
                {
                    partial.CopyTo(target);
                }
                PathUtils.DeleteFileWithRetry(partialPath);
            }
        }
        LogDebug("Downloaded " + Bucket + "/" + Key + " in " + parts.Length + " ranges to " + localPath);
    }
}
