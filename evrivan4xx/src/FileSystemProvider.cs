/*
 * Maps file-system operations onto requests against one storage bucket, handing each request
 * object the credentials, options and bucket held by the base class. Every request runs through
 * StateValue.TryExecute, and the integer-returning operations report the outcome through
 * RunRequest as 0, 5 or 31. Folders are either keys put into folder form by
 * PathNormalizer.ToFolderKey or are implied by other keys listed under a prefix, so lookups,
 * emptiness checks and directory renames combine header probes with prefix listings. A directory
 * rename is carried out item by item, moving each listed key to a rebuilt name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class FileSystemProvider : EntryIndex
{
    public FileSystemProvider(ClientCredentials credentials, StorageOptions options, string bucket) : base(credentials, options, bucket)
    {
    }

    /// <summary>
    /// Success gives 0; on failure, 5 is returned only when the request's ErrorCode equals one
    /// string-table entry, and 31 for any other failure, the same value the public methods return
    /// for empty paths.
    /// </summary>
    private int RunRequest(ClientBase request)
    {
        if (StateValue.TryExecute(request) == true)
        {
            return 0;
        }
        if (StringTable.bi(13313) == request.ErrorCode)
        {
            return 5;
        }
        return 31;
    }

    /// <summary>
    /// Takes the text after whichever of '/' or '\\' occurs last, so "a/b\\c.txt" gives "c.txt"; a
    /// path with no separator, or one ending in a separator such as "dir/", is returned whole.
    /// </summary>
    private static string GetFileName(string path)
    {
        int lastSlash = path.LastIndexOf('/');
        int lastBackslash = path.LastIndexOf('\\');
        int separator = Math.Max(lastSlash, lastBackslash);
        if ((separator < 0) || ((separator + 1) >= path.Length))
        {
            return path;
        }
        return path.Substring(separator + 1);
    }

    /// <summary>
    /// Tries three lookups in order and stops at the first hit: a header probe of the exact key (a
    /// file), a probe of the folder key (a folder), then a small listing. Empty paths and names
    /// found in IgnoredNames return null without any request, as does a failed or inconclusive
    /// listing.
    /// </summary>
    public override FileEntry ResolveEntry(string path)
    {
        if ((string.IsNullOrEmpty(path) == false) && (FileSystemProvider.IgnoredNames.Contains(FileSystemProvider.GetFileName(path)) == false))
        {
            HeaderProbe probe = null;
            if (this.TryProbe(path, out probe) == true)
            {
                return this.FromProbe(path, probe);
            }
            string folder = PathNormalizer.ToFolderKey(path);
            HeaderProbe folderProbe = null;
            if (this.TryProbe(folder, out folderProbe) == true)
            {
                return FileSystemProvider.CreateFolderEntry(path);
            }
            // The listing is asked for the raw path rather than the folder key, so its items can
            // include the file itself, its folder key or keys nested below it.
            CodeTable request = new CodeTable(this.credentials, this.options, this.bucket, path, null, 2, 1, true);
            if (StateValue.TryExecute(request) == false)
            {
                return null;
            }
            FolderListing listing = request.Pages.FirstOrDefault<FolderListing>();
            if ((((listing != null)) && ((listing.Items != null))) && (listing.Items.Any<FileItem>() == true))
            {
                FileItem[] items = listing.Items;
                FileItem item = null;
                bool hasChildren = false;
                // A match on the folder key or on the exact path returns at once; otherwise the
                // loop only notes whether any item has a non-empty name relative to the listing
                // prefix, which makes the path an implied folder.
                for (int index = 0; (index < items.Length); index++)
                {
                    item = items[index];
                    if (item.Name == folder)
                    {
                        return FileSystemProvider.CreateFolderEntry(path);
                    }
                    if (item.Name == path)
                    {
                        return new FileEntry()
                        {
                            Path = path,
                            Size = item.Size,
                            LastWriteTime = item.Modified,
                            IsUnavailable = FileInfoLabels.IsArchived(item.Class)
                        };
                    }
                    if (((hasChildren == false)) && ((string.IsNullOrEmpty(item.RelativeTo(listing.Prefix)) == false)))
                    {
                        hasChildren = true;
                    }
                }
                if (hasChildren == true)
                {
                    return FileSystemProvider.CreateFolderEntry(path);
                }
            }
        }
        return null;
    }
    private bool TryProbe(string path, out HeaderProbe probe)
    {
        probe = new HeaderProbe(this.credentials, this.options, this.bucket, path);
        return StateValue.TryExecute(probe);
    }
    /// <summary>
    /// Builds a file entry from the probe's content length and last-modified time; only the
    /// unavailable flag needs the tier and header test below.
    /// </summary>
    private FileEntry FromProbe(string path, HeaderProbe probe)
    {
        bool isArchived = FileInfoLabels.IsArchived(probe.StorageTier);
        // If any header value carries the hidden prefix, the unavailable flag is cleared even for an
        // archived tier.
        bool hasHiddenValue = probe.Headers.Any<KeyValuePair<string, string>>(header => PrefixChecks.HasHiddenPrefix(header.Value) == true);
        return new FileEntry()
        {
            Path = path,
            Size = probe.ContentLength,
            LastWriteTime = probe.LastModified,
            IsUnavailable = ((isArchived == true) && (hasHiddenValue == false))
        };
    }
    /// <summary>
    /// Folder entries carry no size, and their LastWriteTime is the construction time set by
    /// FileEntry's field initializer.
    /// </summary>
    private static FileEntry CreateFolderEntry(string path)
    {
        return new FileEntry()
        {
            Path = path,
            IsDirectory = true
        };
    }
    public override int CreateEmptyFile(string path)
    {
        // An empty or null path returns 31 without sending a request.
        if ((string.IsNullOrEmpty(path) == false))
        {
            return this.RunRequest(new Cleaner(this.credentials, this.options, this.bucket, path));
        }
        return 31;
    }
    public override int Download(string path, long size, string localPath)
    {
        ClientBase request = null;
        // Segmented download is chosen only when enabled and the size is strictly above the
        // threshold; with a threshold of 100, a size of 100 still uses FullDownload.
        if ((((AppConfig.Current.SegmentedDownload.Value == true)) && ((size > AppConfig.Current.SegmentedDownloadThreshold.Value))))
        {
            request = new ParallelDownload(this.credentials, this.options, this.bucket, path, size, localPath, 0);
        }
        else
        {
            request = new FullDownload(this.credentials, this.options, this.bucket, path, size, localPath);
        }
        return this.RunRequest(request);
    }
    public override int DeleteFile(string path)
    {
        if ((string.IsNullOrEmpty(path) == false))
        {
            return this.RunRequest(new Listing(this.credentials, this.options, this.bucket, path));
        }
        return 31;
    }
    public override int RenameEntry(string source, string target)
    {
        if (((string.IsNullOrEmpty(source) == false)) && ((string.IsNullOrEmpty(target) == false)))
        {
            // Source and target are in the same bucket, so this moves a single key within it;
            // RenameDirectory calls it once for each listed key.
            return this.RunRequest(new MoveRequest(this.credentials, this.options, this.bucket, source, this.bucket, target));
        }
        return 31;
    }
    /// <summary>
    /// Reads up to count bytes at offset into buffer, passing in the session from the previous
    /// call.
    /// </summary>
    public override bool TransferData(string path, long offset, byte[] buffer, int count, ref int bytesRead, ref ResponseSession session)
    {
        if ((string.IsNullOrEmpty(path) == false))
        {
            ChunkDownloader downloader = new ChunkDownloader(this.credentials, this.options, this.bucket, path, offset, count, buffer, session);
            bool succeeded = StateValue.TryExecute(downloader);
            // bytesRead is updated from the downloader even when the read fails.
            bytesRead = downloader.BytesRead;
            if (succeeded == true)
            {
                // On success the caller's session is replaced by the downloader's response; on
                // failure the downloader releases its session and the ref argument keeps the value
                // passed in.
                session = downloader.Response;
                return succeeded;
            }
            downloader.ReleaseSession();
        }
        // An empty path returns false without touching bytesRead or session.
        return false;
    }
    public override ItemCache ListDirectory(string path)
    {
        ItemCache result = new ItemCache();
        CodeTable request = new CodeTable(this.credentials, this.options, this.bucket, PathNormalizer.ToFolderKey(path), null, 0, 0, true);
        if (StateValue.TryExecute(request) == false)
        {
            // A failed listing still returns a cache, empty except for its Label holding the error
            // text.
            result.Label = request.ErrorText;
            return result;
        }
        // Flattens the items of every page; each name is taken relative to the listing prefix and
        // trimmed of '/' at both ends, and items whose result is empty are dropped. If RelativeTo
        // gives "sub/", the entry path is "sub".
        IEnumerable<FileEntry> entries =
            from items in
                (from listing in request.Pages
                 select listing.Items)
            from item in items
            let relative = item.RelativeTo(request.Prefix)
            where string.IsNullOrEmpty((relative == null) ? null : relative.Trim(new char[] { '/' })) == false
            select new FileEntry()
            {
                Path = relative.Trim(new char[] { '/' }),
                IsDirectory = item.IsPlaceholder,
                Size = item.Size,
                LastWriteTime = (item.IsPlaceholder == true) ? DateTime.Now : item.Modified
            };
        // The query is deferred and runs here, adding each entry to the cache in listing order.
        CollectionExtensions.ForEach<FileEntry>(entries, entry => result.Put(entry));
        return result;
    }
    public override int CreateDirectory(string path)
    {
        return this.RunRequest(new Synchronizer(this.credentials, this.options, this.bucket, path));
    }
    public override int DeleteDirectory(string path)
    {
        return this.RunRequest(new EncodedListing(this.credentials, this.options, this.bucket, path));
    }
    public override bool RenameDirectory(string source, string target)
    {
        // Creates the target folder first and deletes the source folder key object next, ignoring
        // both results, then lists every key under the source key and moves each one.
        if ((string.IsNullOrEmpty(source) == false)
            && (string.IsNullOrEmpty(target) == false))
        {
            this.CreateDirectory(target);
            source = PathNormalizer.ToFolderKey(source);
            this.DeleteFile(source);
            CodeTable request = new CodeTable(this.credentials, this.options, this.bucket, source, null, 0, 0, false);
            // A failed or empty listing logs a warning and returns false, leaving the already
            // created target folder in place.
            if ((StateValue.TryExecute(request) == false))
            {
                AppLogger.LogWarning(StringTable.bi(13192));
                return false;
            }
            if ((request.Pages.Length == 0x0))
            {
                AppLogger.LogWarning(StringTable.bi(13258));
                return false;
            }
            FolderListing[] listings = request.Pages;
            for (int listingIndex = 0; (listingIndex < listings.Length); listingIndex++)
            {
                FileItem[] items = listings[listingIndex].Items;
                for (int itemIndex = 0; (itemIndex < items.Length); itemIndex++)
                {
                    FileItem item = items[itemIndex];
                    if ((string.IsNullOrEmpty(item.Name) == false))
                    {
                        // Cuts source.Length characters from the front, which relies on every
                        // listed name beginning with the source key, then prefixes target and
                        // Separator: with source key "a/" and target "b", the item "a/x.txt"
                        // becomes "b", Separator, "x.txt".
                        string targetPath = (string.IsNullOrEmpty(source)) ? item.Name : item.Name.Remove(0x0, source.Length);
                        targetPath = targetPath.Insert(0x0, string.Concat(target, PathNormalizer.Separator));
                        if ((item.IsPlaceholder == true))
                        {
                            // Placeholder keys are put back into folder form after the rebuild.
                            targetPath = PathNormalizer.ToFolderKey(targetPath);
                        }
                        this.RenameEntry(item.Name, targetPath);
                    }
                }
            }
            // True is returned once the listing succeeds, whatever the individual RenameEntry
            // calls report.
            return true;
        }
        return false;
    }
    /// <summary>
    /// Treats the folder as empty when the listing has no pages, its first page has no items, or
    /// its only item is the folder key itself; more than one item on the first page means not
    /// empty.
    /// </summary>
    public override bool IsEmpty(string path)
    {
        if ((string.IsNullOrEmpty(path) == false))
        {
            // A null or empty path is passed to the listing unchanged.
            path = PathNormalizer.ToFolderKey(path);
        }
        CodeTable request = new CodeTable(this.credentials, this.options, this.bucket, path, null, 2, 1, false);
        if ((StateValue.TryExecute(request) == false))
        {
            // A failed listing is reported as not empty.
            AppLogger.LogWarning(StringTable.bi(12940));
            return false;
        }
        bool hasOtherEntries = ((request.Pages.Length > 0x0) && (request.Pages[0].Items.Length > 1));
        if (((hasOtherEntries == false))
            && (request.Pages.Length > 0x0)
            && ((request.Pages[0].Items.Length == 1)))
        {
            // With exactly one item, the folder is empty only if that item is the folder key: "a/"
            // listed under "a/" counts as empty, while "a/x" does not.
            hasOtherEntries = (request.Pages[0].Items[0].Name != path);
        }
        return (hasOtherEntries == false);
    }

    /// <summary>
    /// Lookup compares whole file names ignoring case, so entries that differ only in case act as
    /// one; ResolveEntry checks the name that GetFileName returns.
    /// </summary>
    private static readonly HashSet<string> IgnoredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".DS_Store",
        "desktop.ini",
        "thumbs.db",
        "Thumbs.db",
        "Thumbs.db.*",
        "~DF*",
        "~$*",
        ".~lock.*",
        "*Icon?",
        ".Trashes",
        "._*",
        ".autosave"
    };
}
