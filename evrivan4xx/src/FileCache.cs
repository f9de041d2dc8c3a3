/*
 * Keeps directory listings in memory, keyed by normalized directory path, next to a FileStore that
 * is invalidated for each path a mutating call touches. Mutating calls first remove the affected
 * paths from the Store under its lock, then adjust the in-memory listings under the entries lock;
 * the two locks are taken one after the other, never nested. GetListing and FindFile read
 * listings, and freshness is judged by a ClockSkewValidator built from the same maxAgeSeconds as
 * the Store. Work inside each try is logged as a warning on exception instead of rethrown, so
 * failures show up as log lines or a null result.
 */
using System; //Exception
using System.Collections.Generic; //Dictionary
using System.IO; //Path
using System.Linq; //IEnumerable

//This class is responsible for caching metadata for this shared drive.
//It also provides for concurrency
internal sealed class FileCache
{
    public FileStore Store;

    /// <summary>
    /// Shared freshness test: GetListing and cleanup_write check a listing's CreatedAt with it, and
    /// MoveFile and FindFile pass it to TryGetValid.
    /// </summary>
    private readonly ClockSkewValidator validator;

    //Each instance of a shared drive creates its own unique metadata cache
    public FileCache(int maxAgeSeconds, string instanceId, long maxSizeKb)
    {
        // Listings and entries expire maxAgeSeconds after they are cached.
        validator = new ClockSkewValidator(maxAgeSeconds);
        Store = new FileStore(maxAgeSeconds, instanceId, maxSizeKb);
    }

    //acquire entries lock
    private void remove_memory_cache(string path)
    {
        try
        {
            // Monitor locks are reentrant, so GetListing can call this while it already holds the
            // entries lock.
            lock (entries)
            {
                if (entries.ContainsKey(path))
                {
                    entries.Remove(path);
                }
            }
        }
        catch (Exception e)
        {
            AppLogger.LogWarning("remove_memory_cache: " + e.ToString());
        }
    }

    //Map directory listings for perfomance
    private readonly Dictionary<string, ItemCache> entries = new Dictionary<string, ItemCache>();
    /// <summary>
    /// Starts at MinValue so the first cleanup_write call always runs a sweep; it is only read and
    /// written under the entries lock.
    /// </summary>
    private DateTime lastCleanupTime = DateTime.MinValue;

    public void Clear()
    {
        AppLogger.LogDebug("fileMetadataCache.purge");

        try
        {
            lock (entries)
            {
                entries.Clear();
            }
            // Taken only after the entries lock is released, so Clear never holds both locks at
            // once.
            lock (Store)
            {
                Store.Purge();
            }
        }
        catch (Exception e)
        {
            AppLogger.LogWarning("purge: " + e.ToString());
        }
    }

    public void DeleteFile(string in_path)
    {
        string path = PathNormalizer.Normalize(in_path);
        AppLogger.LogDebug("fileMetadataCache.remove_path: " + path);

        try
        {
            lock (Store)
            {
                Store.RemovePath(path);
            }

            string parent_path = PathNormalizer.Normalize(Path.GetDirectoryName(path));
            string name = PathUtils.GetFileName(path);

            // Drops the listing stored under the path itself, for the case where the deleted path
            // was a directory.
            remove_memory_cache(path);

            lock (entries)
            {
                if (entries.ContainsKey(parent_path))
                {
                    ItemCache parent = entries[parent_path];
                    parent.Remove(name);
                    parent.IsDirty = false;
                }
            }
        }
        catch (Exception e)
        {
            AppLogger.LogWarning("remove_path: " + e.ToString());
        }
    }

    public void MoveFile(string in_sourcePath, string in_targetPath)
    {
        string sourcePath = PathNormalizer.Normalize(in_sourcePath);
        string targetPath = PathNormalizer.Normalize(in_targetPath);
        AppLogger.LogDebug("fileMetadataCache.add_delete: " + sourcePath + ", resolvedPath: " + targetPath);

        try
        {
            lock (Store)
            {
                Store.RemovePath(sourcePath);
                // Both ends of the move change, so stale Store metadata for the source and the
                // destination are discarded.
                Store.RemovePath(targetPath);
            }

            string sourceParent = PathNormalizer.Normalize(Path.GetDirectoryName(sourcePath));
            string targetParent = PathNormalizer.Normalize(Path.GetDirectoryName(targetPath));
            string sourceName = PathUtils.GetFileName(sourcePath);
            string targetName = PathUtils.GetFileName(targetPath);

            remove_memory_cache(sourcePath);

            lock (entries)
            {
                if (entries.ContainsKey(sourceParent) == false) return;

                // Only a cached, still-valid entry is carried over; if the source parent isn't
                // cached or the entry fails the check, the method returns with just the Store
                // invalidated.
                FileEntry entry = entries[sourceParent].TryGetValid(sourceName, validator);
                if (entry == null) return;

                entries[sourceParent].Remove(sourceName);
                // Path holds only the name within its parent, so a move is a rename plus reparent:
                // moving dir1/a.txt to dir2/b.txt removes "a.txt" from dir1's listing and puts the
                // same object, now named "b.txt", into dir2's.
                entry.Path = targetName;

                if (entries.ContainsKey(targetParent) == false)
                {
                    // A target listing created here starts with just the moved entry.
                    entries.Add(targetParent, new ItemCache());
                }
                entries[targetParent].Put(entry);
            }
        }
        catch (Exception e)
        {
            AppLogger.LogWarning("add_delete: " + e.ToString());
        }
    }

    public void Register(string in_path, bool isDirectory)
    {
        string path = PathNormalizer.Normalize(in_path);
        AppLogger.LogDebug("commitPathOperation: " + path);

        try
        {
            lock (Store)
            {
                Store.RemovePath(path);
            }

            string parent_path = PathNormalizer.Normalize(Path.GetDirectoryName(path));
            string name = PathUtils.GetFileName(path);

            // A registered path is marked valid immediately; Size is left at the FileEntry
            // default.
            FileEntry entry = new FileEntry() { Path = name, IsDirectory = isDirectory, IsValid = true };

            lock (entries)
            {
                if (entries.ContainsKey(parent_path) == false)
                {
                    entries.Add(parent_path, new ItemCache());
                }
                entries[parent_path].Put(entry);
            }
        }
        catch (Exception e)
        {
            AppLogger.LogWarning("commitPathOperation: " + e.ToString());
        }
    }

    //acquire entries lock
    public void UpdateFile(string path, FileEntry in_metadata)
    {
        AppLogger.LogDebug("add_write, path: " + path + ", metadata: " + in_metadata.Describe());

        try
        {
            // Only the parent is normalized; the name is taken from the path as given.
            string parent_path = PathNormalizer.Normalize(Path.GetDirectoryName(path));
            string name = PathUtils.GetFileName(path);

            lock (entries)
            {
                if (entries.ContainsKey(parent_path) == false)
                {
                    entries.Add(parent_path, new ItemCache());
                }

                // An existing entry keeps its IsDirectory flag; its validity is taken from
                // in_metadata, so a path looked up again after its entry expired is served as found
                // (or missing) from then on, not with the expired entry's flag.
                FileEntry entry = entries[parent_path].Find(name);
                if (entry == null)
                {
                    entry = new FileEntry();
                    entry.Path = name;
                    entry.IsDirectory = in_metadata.IsDirectory;
                }
                entry.IsValid = in_metadata.IsValid;

                // Size -1 means no size was supplied: an existing entry keeps its size, and a new
                // one keeps the FileEntry default.
                if (in_metadata.Size != -1L)
                {
                    entry.Size = in_metadata.Size;
                }

                entries[parent_path].Put(entry);
            }
        }
        catch (Exception e)
        {
            AppLogger.LogWarning(string.Format("fileMetadataCache.add_write: {0}", e));
        }
    }

    //acquire entries lock
    public ItemCache GetListing(string path)
    {
        string pathkey = PathNormalizer.Normalize(path);
        AppLogger.LogDebug("get_write (pathkey): " + pathkey);

        try
        {
            lock (entries)
            {
                // cleanup_write needs the entries lock, which this block already holds.
                cleanup_write();

                if (entries.ContainsKey(pathkey) == false)
                {
                    entries.Add(pathkey, new ItemCache());
                }

                if (validator.IsWithinWindow(entries[pathkey].CreatedAt) == false)
                {
                    // The old key must be removed first, otherwise Add would throw for a duplicate
                    // key; the caller then gets an empty listing to fill.
                    remove_memory_cache(pathkey);
                    entries.Add(pathkey, new ItemCache());
                    AppLogger.LogDebug("get_write (expired): " + pathkey);
                }

                // The returned ItemCache is the same object stored in entries, so changes the
                // caller makes to it are visible to later lookups.
                return entries[pathkey];
            }
        }
        catch (Exception e)
        {
            AppLogger.LogWarning(string.Format("fileMetadataCache.get_write: {0}", e));
        }

        // Reached only when an exception was caught above.
        return null;
    }

    //lock on entries to use
    private void cleanup_write()
    {
        System.TimeSpan diff = DateTime.Now - lastCleanupTime;

        // Sweeps at most once per 30 seconds: a call 29 s after the last sweep returns here, one
        // 30 s after runs.
        if (diff.TotalSeconds < 30) return;

        lastCleanupTime = DateTime.Now;

        IEnumerable<KeyValuePair<string, ItemCache>> staleCache = entries.Where(kvp => !validator.IsWithinWindow(kvp.Value.CreatedAt));
        // Keys are copied into an array first, because removing from a Dictionary while the Where
        // query is still enumerating it would throw.
        string[] staleKeys = staleCache.Select(kvp => kvp.Key).ToArray();

        for (int index = 0; index < staleKeys.Length; index++)
        {
            string key = staleKeys[index];

            entries.Remove(key);
        }

        if (staleKeys.Length > 0)
        {
            AppLogger.LogDebug(string.Format("Removed: {0} outdated entries from file metadata cache", staleKeys.Length));
        }
    }

    public void SetListing(string in_path, ItemCache items)
    {
        string path = PathNormalizer.Normalize(in_path);
        AppLogger.LogDebug("move_write, path: " + path);

        try
        {
            lock (entries)
            {
                if (entries.ContainsKey(path))
                {
                    // The whole listing is replaced, so expiry now follows the CreatedAt of the
                    // supplied ItemCache.
                    entries[path] = items;
                    return;
                }

                entries.Add(path, items);
            }
        }
        catch (Exception e)
        {
            AppLogger.LogWarning(string.Format("fileMetadataCache.move_write {0}: {1}", in_path, e));
        }
    }

    public FileEntry FindFile(string in_path)
    {
        AppLogger.LogDebug("find In: " + in_path);

        try
        {
            string parent_path = PathNormalizer.Normalize(Path.GetDirectoryName(in_path));
            string name = PathUtils.GetFileName(in_path);

            lock (entries)
            {
                // Unlike GetListing, a lookup here never creates a listing for an unknown folder.
                if (entries.ContainsKey(parent_path) == false)
                {
                    return null;
                }

                // The entry goes through the same TryGetValid check as MoveFile; a null result
                // means the name is not served from the cache.
                return entries[parent_path].TryGetValid(name, validator);
            }
        }
        catch (Exception e)
        {
            AppLogger.LogWarning("find: " + e.ToString());
        }

        return null;
    }
}
