using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

/// <summary>
/// The upload queue of one drive. Files closed with changes wait here, each in its temp file in the
/// drive's data folder, and one worker thread puts them to the bucket one at a time, each with a
/// single request (PageFileInfo). A finished or failed upload leaves the queue, Changed tells how it
/// ended, and its temp file is then deleted. Entries are found by their current Path, since a rename
/// may repoint an entry directly.
/// </summary>
internal sealed class ContentStore
{
    private readonly ClientCredentials credentials;
    private readonly StorageOptions options;
    private readonly string bucket;
    private readonly string instanceId;

    private readonly List<OpenFileContext> queue = new List<OpenFileContext>();
    private Thread worker;
    private bool running;

    public EventHandler<StoreChangedArgs> Changed;

    public ContentStore(string accountPath, StorageOptions options, string bucket, string instanceId)
    {
        this.credentials = EntryIndex.LoadCredentials(accountPath);
        this.options = options;
        this.bucket = bucket;
        this.instanceId = instanceId;
    }

    /// <summary>
    /// True while the queue runs: its entries are then the only temp files of the data folder that
    /// are still needed.
    /// </summary>
    public bool IsRunning
    {
        get { lock (queue) return running; }
    }

    public IEnumerable<string> TempFilePaths()
    {
        lock (queue)
        {
            return queue.Select(f => f.TempFilePath).ToArray();
        }
    }

    public void Start()
    {
        lock (queue)
        {
            if (running) return;

            running = true;
            worker = new Thread(Run) { IsBackground = true, Name = "upload queue " + instanceId };
            worker.Start();
        }
    }

    /// <summary>
    /// The worker sends what is queued before it ends, so no closed file is lost by stopping.
    /// </summary>
    public void Stop()
    {
        Thread stopping;
        lock (queue)
        {
            running = false;
            Monitor.PulseAll(queue);
            stopping = worker;
            worker = null;
        }

        if (null != stopping)
        {
            stopping.Join();
        }
    }

    public void Enqueue(OpenFileContext f, bool start)
    {
        lock (queue)
        {
            f.Transfer = new UploadTransfer { Key = f.Path };
            queue.Add(f);

            if (start)
            {
                Monitor.PulseAll(queue);
            }
        }
    }

    public OpenFileContext Get(string path)
    {
        lock (queue)
        {
            return queue.FirstOrDefault(f => f.Path == path);
        }
    }

    /// <summary>
    /// Takes the entry out of the queue and deletes its temp file.
    /// </summary>
    public void Release(OpenFileContext f)
    {
        lock (queue)
        {
            queue.Remove(f);
        }

        f.DeleteTempFile();
    }

    public void Remove(string path)
    {
        OpenFileContext f = Get(path);
        if (null != f)
        {
            Release(f);
        }
    }

    /// <summary>
    /// The entries inside the folder prefix. Example: "a" finds "a/x.txt" but not "ab/x.txt".
    /// </summary>
    public OpenFileContext[] FindAll(string prefix)
    {
        lock (queue)
        {
            return queue.Where(f => f.Path.StartsWith(prefix + PathNormalizer.Separator)).ToArray();
        }
    }

    /// <summary>
    /// Repoints a queued entry. When its upload to the old key is under way, the entry stays queued:
    /// after that upload onRenamed runs (it removes the old object) and the file is sent again under
    /// the new key. False when no entry has the old path.
    /// </summary>
    public bool Rename(string oldPath, string newPath, Func<int> onRenamed)
    {
        lock (queue)
        {
            OpenFileContext f = queue.FirstOrDefault(i => i.Path == oldPath);
            if (null == f) return false;

            f.Path = newPath;
            f.Transfer.Key = newPath;
            f.Transfer.Renamed = onRenamed;
            return true;
        }
    }

    private void Run()
    {
        while (true)
        {
            OpenFileContext f;
            string key;
            string localPath;
            lock (queue)
            {
                while (null == (f = queue.FirstOrDefault(i => !i.IsUploading)) && running)
                {
                    Monitor.Wait(queue);
                }

                if (null == f) return;

                f.IsUploading = true;
                key = f.Transfer.Key;
                localPath = f.TempFilePath;
            }

            bool succeeded = Upload(key, localPath);

            bool finished;
            Func<int> renamed = null;
            lock (queue)
            {
                f.IsUploading = false;

                // An entry released during the upload belongs to nobody here any more.
                if (!queue.Contains(f)) continue;

                // An entry renamed during the upload stays queued, to be sent again under its new
                // key.
                finished = f.Transfer.Key == key;
                if (finished)
                {
                    queue.Remove(f);
                }
                else
                {
                    renamed = f.Transfer.Renamed;
                    f.Transfer.Renamed = null;
                }
            }

            if (!finished)
            {
                if (null != renamed)
                {
                    renamed();
                }
                continue;
            }

            f.Transfer.Succeeded = succeeded;
            if (!succeeded)
            {
                f.Transfer.State = 4;
            }

            try
            {
                var handler = Changed;
                if (null != handler)
                {
                    handler(this, new StoreChangedArgs(f));
                }
            }
            finally
            {
                f.DeleteTempFile();
            }
        }
    }

    private bool Upload(string key, string localPath)
    {
        // StateValue.TryExecute catches and logs the request's failure.
        if (StateValue.TryExecute(new PageFileInfo(credentials, options, bucket, key, localPath)))
        {
            return true;
        }

        AppLogger.LogWarning(string.Format("upload of {0} failed", key));
        return false;
    }
}
