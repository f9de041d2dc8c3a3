/// <summary>
/// Keeps FileEntry objects keyed by their Path in a dictionary, and every read or write of it holds
/// a Monitor lock on that dictionary, so the cache can be shared across threads. Put stores
/// entries, where a directory entry takes precedence over a non-directory entry at the same path;
/// Find and TryGetValid look them up, Remove drops them, and Items returns a copied snapshot.
/// </summary>
internal sealed class ItemCache
{
    /// <summary>
    /// False for both a null Label and an empty one.
    /// </summary>
    public bool HasLabel => !string.IsNullOrEmpty(Label);
    public string Label;
    public bool IsDirty;
    public System.DateTime CreatedAt = System.DateTime.Now;
    private readonly System.Collections.Generic.Dictionary<string, FileEntry> entries = new System.Collections.Generic.Dictionary<string, FileEntry>();
    public FileEntry[] Items
    {
        get
        {
            System.Collections.Generic.Dictionary<string, FileEntry> lockObject = entries;
            // Monitor.Enter sets lockTaken to true only once the lock is held, so the finally
            // block releases the lock only when this thread actually acquired it.
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(lockObject, ref lockTaken);
                // Copies the values into a new array while the lock is held, so callers can
                // iterate the result while other threads call Put or Remove.
                return System.Linq.Enumerable.ToArray(entries.Values);
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(lockObject);
                }
            }
        }
    }
    public void Put(FileEntry entry)
    {
        // Touch runs before the lock is taken and runs even when the entry is then rejected below.
        entry.Touch();
        System.Collections.Generic.Dictionary<string, FileEntry> lockObject = entries;
        bool lockTaken = false;
        try
        {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            if (entries.ContainsKey(entry.Path))
            {
                FileEntry existing = entries[entry.Path];
                // A non-directory entry never replaces an existing directory entry: putting a file
                // at "a" over a directory at "a" is ignored, while a directory at "a" replaces a
                // file at "a".
                if (!entry.IsDirectory)
                {
                    if (existing.IsDirectory)
                    {
                        // Returning from inside the try still releases the lock through the
                        // finally block.
                        return;
                    }
                }
                entries[entry.Path] = entry;
            }
            else
            {
                entries.Add(entry.Path, entry);
            }
        }
        finally
        {
            if (lockTaken)
            {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
    }
    /// <summary>
    /// Returns null both when the key is absent and when the entry's CachedAt time falls outside
    /// the validator's window; only the stale case is logged. The entry is kept either way.
    /// </summary>
    public FileEntry TryGetValid(string key, ClockSkewValidator validator)
    {
        System.Collections.Generic.Dictionary<string, FileEntry> lockObject = entries;
        bool lockTaken = false;
        try
        {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            if (entries.ContainsKey(key))
            {
                if (validator.IsWithinWindow(entries[key].CachedAt))
                {
                    return entries[key];
                }
                AppLogger.LogDebug(StringTable.bi(12610) + key);
            }
        }
        finally
        {
            if (lockTaken)
            {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        return null;
    }
    public FileEntry Find(string key)
    {
        System.Collections.Generic.Dictionary<string, FileEntry> lockObject = entries;
        bool lockTaken = false;
        try
        {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            // Unlike TryGetValid, this does no CachedAt check, so stale entries are returned too.
            if (entries.ContainsKey(key))
            {
                return entries[key];
            }
        }
        finally
        {
            if (lockTaken)
            {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
        return null;
    }
    public void Remove(string key)
    {
        System.Collections.Generic.Dictionary<string, FileEntry> lockObject = entries;
        bool lockTaken = false;
        try
        {
            System.Threading.Monitor.Enter(lockObject, ref lockTaken);
            // Removing a key that is absent does nothing.
            if (entries.ContainsKey(key))
            {
                entries.Remove(key);
            }
        }
        finally
        {
            if (lockTaken)
            {
                System.Threading.Monitor.Exit(lockObject);
            }
        }
    }
}
