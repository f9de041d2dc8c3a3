/*
 * Connects a CBFS Connect virtual drive to a remote entry index (EntryIndex) and an upload queue
 * (ContentStore), with a FileCache that holds metadata, directory listings and file data.
 * ConfigureDriver builds these objects once and subscribes the driver handlers. StartSession then
 * installs the driver if needed, purges stale temp files, creates storage and mounts the volume,
 * and Unmount undoes these steps in reverse. Each open handle is an OpenFileContext pinned by a
 * GCHandle whose pointer the driver passes back on later calls. Writes go to a per-handle temp
 * file and a list of written ranges, and on close a modified file is merged with its remote or
 * queued content and handed to the queue for upload. Reads draw on the queued upload, the memory
 * cache and ranged transfers from the index in turn, and then overlay the handle's own unsaved
 * writes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Xml;
using callback.CBFSConnect;

internal sealed class VirtualDriveSession
{
    /// <summary>
    /// Used only to derive the read and write flags printed in the create and open log lines; they
    /// change no access decision.
    /// </summary>
    private const long GenericReadAccess = 0x120089L;
    private const long GenericWriteAccess = 0x120116L;

    /// <summary>
    /// Replaced by every LoadIndex call, which both Initialize and ConfigureDriver make.
    /// </summary>
    private EntryIndex m_index;
    /// <summary>
    /// Created in ConfigureDriver; FlushCache and every handler that touches the cache need that
    /// call to have run first.
    /// </summary>
    private FileCache m_caches;
    private ContentStore m_storage;
    private CBFS m_driver;
    /// <summary>
    /// Guards ConfigureDriver so a later StartSession reuses the same driver and does not subscribe
    /// the handlers a second time.
    /// </summary>
    private bool m_driver_initialized;
    /// <summary>
    /// Changed only under syncRoot, by StartSession and Unmount.
    /// </summary>
    private bool m_driver_mounted;

    public string accountPath;
    public bool isReadOnly;
    public string driveLetter;
    public bool allowNetworkShare;

    public bool IsMounted { get { return m_driver_mounted; } private set { m_driver_mounted = value; } }

    public ContentStore Store
    {
        get { return m_storage; }
        private set{ m_storage = value; }
    }

    /// <summary>
    /// Serializes StartSession's mount steps with Unmount so a mount and an unmount never
    /// interleave.
    /// </summary>
    private readonly object syncRoot = new object();

    /// <summary>
    /// Each new object generates its own id; FromXml overwrites it. It names the temp folder, seeds
    /// the volume id and gives the default label.
    /// </summary>
    public string instanceId = GenerateInstanceId();

    public Guid sessionId = Guid.NewGuid();

    public VolumeSettings volumeSettings = VolumeSettings.Default;

    public StorageOptions storageOptions = new StorageOptions();

    /// <summary>
    /// Persisted as the "isStoragePresent" element by ToXml and FromXml.
    /// </summary>
    public bool verboseLogging = true;

    public DriveType driveKind = DriveType.Network;

    public ClientSettings cachePolicy = new ClientSettings();

    public VirtualDriveSession()
    {
    }

    /// <summary>
    /// Only loads the index; ConfigureDriver loads it again before building the driver.
    /// </summary>
    public void Initialize()
    {
        LoadIndex();
    }

    /// <summary>
    /// Creates the per-instance folder on every access if it is missing, so callers can always
    /// write into the returned full path.
    /// </summary>
    private string ServiceDataFolder
    {
        get
        {
            return Directory.CreateDirectory(
                Path.Combine(AppConfig.Current.Folders.DataFolder, instanceId)).FullName;
        }
    }

    /// <summary>
    /// Returns a fresh name in the instance folder but does not create the file; callers create or
    /// download into it.
    /// </summary>
    private string CreateTempFilePath()
    {
        return Path.Combine(ServiceDataFolder, Guid.NewGuid().ToString());
    }

    /// <summary>
    /// Deletes every file in the instance folder that the upload queue does not list, so temp files
    /// left by a crash or an earlier session go away. Errors are logged and never thrown.
    /// </summary>
    public void PurgeStaleFiles()
    {
        try
        {
            if (null == Store)
            {
                AppLogger.LogInfo("Failed to Monitor Cache Folder for " + instanceId + ". Cache Data is Missing");

                return;
            }

            // While the queue is not running its file list cannot be trusted, so nothing is
            // deleted.
            if (!Store.IsRunning)
            {
                AppLogger.LogInfo("Failed to Monitor Cache Folder for " + instanceId + ". Cache Persistence is Disabled");

                return;
            }

            // Case is ignored, and the queued paths and the enumerated names are both built from
            // ServiceDataFolder, so a queued temp file matches its own entry.
            HashSet<string> allowed_files = new HashSet<string>(Store.TempFilePaths(), StringComparer.OrdinalIgnoreCase);

            foreach (var file in Directory.EnumerateFiles(ServiceDataFolder))
            {
                if (allowed_files.Contains(file)) continue;
                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    AppLogger.LogWarning(String.Format("failed to delete temp file {0}: {1}", file, ex));
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning(String.Format("Failed to clear temp folder: {0}", ex));
        }
    }

    /// <summary>
    /// Runs once per object. The cache and the store must exist before the driver, because the
    /// store's Changed callback and every driver handler use them.
    /// </summary>
    private void ConfigureDriver()
    {
        if (m_driver_initialized) return;

        LoadIndex();

        m_caches = new FileCache(cachePolicy.TimeoutSeconds, instanceId, cachePolicy.MaxSizeKb);
        // Store completions reach OnStoreChanged, which keeps the cache in step with finished or
        // failed uploads.
        Store = new ContentStore(accountPath, storageOptions, volumeSettings.Bucket, instanceId) { Changed = OnStoreChanged };

        // StorageCharacteristics depends on isReadOnly, and the three cache switches follow
        // cachePolicy.IsEnabled. Events may fire on several threads at once, so the handlers lock
        // per-handle objects where they share streams.
        m_driver = new CBFS(StringTable.Get(11073))
        {
            StorageCharacteristics = isReadOnly ? 18 : 16,
            FileSystemName = StringTable.Get(10971),
            FileCache = cachePolicy.IsEnabled ? CBFSFileCaches.fcWinCache : CBFSFileCaches.fcNone,
            FireAllOpenCloseEvents = false,
            NonExistentFilesCacheEnabled = cachePolicy.IsEnabled,
            MetadataCacheEnabled = cachePolicy.IsEnabled,
            SerializeAccess = false,
            SerializeEvents = CBFSSerializeEvents.seOnMultipleThreads
        };

        m_driver.Config(string.Format(StringTable.Get(10780), 512));

        // Every event below has a handler; HandleSetAllocationSize is empty.
        m_driver.OnGetVolumeSize += HandleGetVolumeSize;
        m_driver.OnGetVolumeLabel += HandleGetVolumeLabel;
        m_driver.OnSetVolumeLabel += HandleSetVolumeLabel;
        m_driver.OnGetVolumeId += HandleGetVolumeId;
        m_driver.OnCreateFile += HandleCreateFile;
        m_driver.OnOpenFile += HandleOpenFile;
        m_driver.OnCloseFile += HandleCloseFile;
        m_driver.OnGetFileInfo += HandleGetFileInfo;
        m_driver.OnEnumerateDirectory += HandleEnumerateDirectory;
        m_driver.OnCloseDirectoryEnumeration += HandleCloseDirectoryEnumeration;
        m_driver.OnSetAllocationSize += HandleSetAllocationSize;
        m_driver.OnSetFileSize += HandleSetFileSize;
        m_driver.OnSetFileAttributes += HandleSetFileAttributes;
        m_driver.OnCanFileBeDeleted += HandleCanFileBeDeleted;
        m_driver.OnDeleteFile += HandleDeleteFile;
        m_driver.OnRenameOrMoveFile += HandleRenameOrMoveFile;
        m_driver.OnReadFile += HandleReadFile;
        m_driver.OnWriteFile += HandleWriteFile;
        m_driver.OnIsDirectoryEmpty += HandleIsDirectoryEmpty;

        m_driver.ProcessRestrictionsEnabled = true;
        m_driver.AddGrantedProcess("", -1, true, 3);
        m_driver.AddDeniedProcess(StringTable.Get(10858), 0, true, 3);

        // Set last, so if any step above throws the flag stays false and the next call builds
        // everything again.
        m_driver_initialized = true;
    }

    private void LoadIndex()
    {
        m_index = EntryIndex.Create(accountPath, storageOptions, volumeSettings.Bucket);
    }

    /// <summary>
    /// Removable drives use the bare drive letter. Network drives join the drive letter, the
    /// machine name and VolumeLabel with a table separator. Any other kind logs an error and yields
    /// null. The result follows VolumeLabel, so it changes when AddMountPoint picks a new label.
    /// </summary>
    public string VolumeLocation
    {
        get
        {
            if (DriveType.Removable == driveKind)
            {
                return driveLetter;
            }

            if (DriveType.Network == driveKind)
            {
                return driveLetter + StringTable.Get(10419) + Environment.MachineName + StringTable.Get(10419) + VolumeLabel;
            }

            AppLogger.LogError(StringTable.Get(10472));
            return null;
        }
    }

    /// <summary>
    /// Order matters: the store starts before the lock so that PurgeStaleFiles sees it running and
    /// does not skip. Storage is created before MountMedia, and the mount point is added after it.
    /// If CheckDriver fails, the store keeps running but nothing is mounted. An exception in any
    /// locked step leaves IsMounted false.
    /// </summary>
    public void StartSession()
    {
        ConfigureDriver();

        var store = Store;
        if (null != store)
        {
            store.Start();
        }

        if (!CheckDriver()) return;

        lock (syncRoot)
        {
            if (IsMounted) return;

            // A tampered state logs a warning and returns before any temp file is touched or the
            // driver is mounted.
            if (IntegrityGuard.IsTampered)
            {
                AppLogger.LogWarning(StringTable.Get(8611));
                return;
            }

            PurgeStaleFiles();

            InitializeDriver();
            m_driver.MountMedia(0);
            AddMountPoint();
            // Drops cached metadata and listings from any earlier mount so the new volume starts
            // empty.
            FlushCache();

            IsMounted = true;
        }
    }

    /// <summary>
    /// Stops the upload queue first, then removes mount points, unmounts media and deletes storage,
    /// and finally clears the cache. A second call does nothing while IsMounted is false.
    /// </summary>
    public void Unmount()
    {
        lock (syncRoot)
        {
            if (!IsMounted) return;

            Store.Stop();

            if (m_driver.Active)
            {
                // Always removes index 0 and re-checks the collection until no mount point is
                // left.
                while (m_driver.MountingPoints.Any())
                {
                    m_driver.RemoveMountingPoint(0, string.Empty, 0, 0L);
                }

                m_driver.UnmountMedia(true);
            }

            if (m_driver.StoragePresent)
            {
                m_driver.DeleteStorage(true);
            }

            FlushCache();

            IsMounted = false;
        }
    }

    /// <summary>
    /// Needs m_caches, which only ConfigureDriver creates.
    /// </summary>
    public void FlushCache()
    {
        m_caches.Clear();
    }

    /// <summary>
    /// Must run after ConfigureDriver and before MountMedia, which needs the storage created here.
    /// </summary>
    private void InitializeDriver()
    {
        m_driver.Initialize(ClientConstants.DefaultType);
        m_driver.CreateStorage();
    }

    /// <summary>
    /// A removable drive gets one attempt. A network drive is tried once, and on failure
    /// VolumeLabel is replaced with a new short id, which also changes VolumeLocation, before a
    /// second try. A second failure throws, so StartSession leaves IsMounted false. Any other kind
    /// only logs a warning, and StartSession still marks the session mounted.
    /// </summary>
    private void AddMountPoint()
    {
        if (DriveType.Removable == driveKind)
        {
            m_driver.AddMountingPoint(VolumeLocation, 131072, 0L);
            return;
        }

        if (DriveType.Network == driveKind)
        {
            if (TryAddNetworkMountPoint()) return;

            AppLogger.LogInfo(StringTable.Get(8361));

            VolumeLabel = Identity.IdGenerator.NewShortId();

            if (!TryAddNetworkMountPoint())
            {
                throw new Exception(StringTable.Get(8368) + VolumeLocation);
            }

            return;
        }

        AppLogger.LogWarning(StringTable.Get(8414));
    }

    private bool TryAddNetworkMountPoint()
    {
        try
        {
            // The flags add 8 only when allowNetworkShare is set; everything else is the same on
            // each try.
            m_driver.AddMountingPoint(VolumeLocation, 262145 | (allowNetworkShare ? 8 : 0), 0L);
            return true;
        }
        catch (Exception ex)
        {
            // The failure is logged and reported as false so the caller can retry under another
            // label.
            AppLogger.LogInfo(string.Format(StringTable.Get(8309), VolumeLocation, ex));
        }

        return false;
    }

    /// <summary>
    /// Splits the 64-bit module version into four 16-bit fields, high to low. Example:
    /// 0x0001000200030004 yields 1, 2, 3, 4.
    /// </summary>
    private string DriverVersion
    {
        get
        {
            long version = m_driver.GetModuleVersion(ClientConstants.DefaultType, 2);
            return string.Format(StringTable.Get(8042), version >> 48, version >> 32 & 65535L, version >> 16 & 65535L, version & 65535L);
        }
    }

    /// <summary>
    /// A status of 0 triggers a driver install through ServiceManager. A failed install logs the
    /// error and returns false, which makes StartSession stop before mounting. Every other status,
    /// and a successful install, logs the version and status text and returns true.
    /// </summary>
    private bool CheckDriver()
    {
        int status = m_driver.GetDriverStatus(ClientConstants.DefaultType, 2);

        if (status == 0)
        {
            AppLogger.LogInfo(StringTable.Get(7820));

            bool rebootNeeded;
            string error;
            if (!ServiceManager.TryInstallDriver(out rebootNeeded, out error))
            {
                AppLogger.LogError(StringTable.Get(7865) + error);
                return false;
            }

            AppLogger.LogInfo(string.Concat(StringTable.Get(7876), DriverVersion, StringTable.Get(7907), rebootNeeded ? "" : StringTable.Get(7920), StringTable.Get(7924)));
        }

        AppLogger.LogInfo(StringTable.Get(7694) + DriverVersion + StringTable.Get(7686) + StatusCodeMessages.Instance[status]);
        return true;
    }

    #region Logging events

    /// <summary>
    /// Writes only when AppConfig.Current.DriverLogging is 0, and appends the process name, PID and
    /// TID that the driver reports for the current request. An empty process name is replaced with
    /// a table placeholder.
    /// </summary>
    private void LogCallback(string log)
    {
        if (AppConfig.Current.DriverLogging != 0) return;

        var process = m_driver.GetOriginatorProcessName();
        process = String.IsNullOrEmpty(process) ? StringTable.Get(7564) : process;

        int processId = m_driver.GetOriginatorProcessId();
        int threadId = m_driver.GetOriginatorThreadId();
        AppLogger.LogDebug(log + String.Format(" [Process: {0}, PID: {1}, TID: {2}]", process, processId, threadId));
    }

    /// <summary>
    /// Strips a leading VirtualRoot before resolving, so a driver path given with or without the
    /// root prefix maps to the same normalized path.
    /// </summary>
    private string NormalizePath(string virtualPath)
    {
        return !virtualPath.StartsWith(volumeSettings.VirtualRoot)
            ? PathNormalizer.ResolveFullPath(PathNormalizer.RelativeTo(volumeSettings.VirtualRoot, virtualPath))
            : PathNormalizer.ResolveFullPath(PathNormalizer.RelativeTo(volumeSettings.VirtualRoot, virtualPath.Substring(volumeSettings.VirtualRoot.Length)));
    }

    /// <summary>
    /// Recovers the OpenFileContext pinned by HandleCreateFile or HandleOpenFile. A zero pointer or
    /// a handle with no target throws ArgumentNullException, which each handler logs and rethrows.
    /// </summary>
    private OpenFileContext Unwrap(IntPtr fileContext)
    {
        var wrapper = IntPtr.Zero != fileContext
            ? (OpenFileContext)GCHandle.FromIntPtr(fileContext).Target
            : null;

        if(null == wrapper)
            throw new ArgumentNullException("fileContext");

        return wrapper;
    }

    /// <summary>
    /// Maps a normalized path back to the driver's form for change notifications. The VirtualRoot
    /// prefix is removed, separators are swapped for VirtualSeparator, and one leading
    /// VirtualSeparator is added. Example: with root R and path R + Separator + x + Separator + y,
    /// the result is VirtualSeparator + x + VirtualSeparator + y. A path equal to the root becomes
    /// VirtualSeparator alone.
    /// </summary>
    private string ToVirtual(string path)
    {
        string normalized = PathNormalizer.ResolveFullPath(path);
        string virtualRoot = PathNormalizer.Normalize(PathNormalizer.ResolveFullPath(volumeSettings.VirtualRoot));

        if (!string.IsNullOrEmpty(virtualRoot))
        {
            if (normalized == virtualRoot)
            {
                normalized = string.Empty;
            }
            else if (normalized.StartsWith(virtualRoot + PathNormalizer.Separator))
            {
                normalized = normalized.Substring(virtualRoot.Length + 1);
            }
        }

        return PathNormalizer.VirtualSeparator + normalized.Trim(new [] {PathNormalizer.Separator[0]}).Replace(PathNormalizer.Separator, PathNormalizer.VirtualSeparator);
    }

    /// <summary>
    /// Called from store events, so every error is logged and swallowed rather than thrown back
    /// into the queue. A null driver makes it a no-op.
    /// </summary>
    private void SendNotification(string file, int changetype)
    {
        try
        {
            var driver = m_driver;
            if (null == driver) return;

            driver.NotifyDirectoryChange(ToVirtual(file), changetype, string.Empty, false);
        }
        catch (Exception ex)
        {
            AppLogger.LogWarning(String.Format("Failed to notify directory change for {0}: {1}", file, ex));
        }
    }

    /// <summary>
    /// Runs only while cachePolicy.IsActive. A successful transfer records the uploaded size in the
    /// cache. A transfer in state 4 drops the cache entry and notifies the driver, with the change
    /// type chosen by whether the file already existed remotely.
    /// </summary>
    private void OnStoreChanged(object sender, StoreChangedArgs e)
    {
        if (!cachePolicy.IsActive) return;

        if (e.Context.Transfer.Succeeded)
        {
            m_caches.UpdateFile(e.Context.Path, new FileEntry { Size = e.Context.Size });
            return;
        }

        if (4 == e.Context.Transfer.State)
        {
            m_caches.DeleteFile(e.Context.Path);

            int changetype = e.Context.IsExisting ? 7 : 2;
            SendNotification(e.Context.Path, changetype);
        }
    }

    #endregion Logging events

    #region Driver Events

    /// <summary>
    /// Reports the same fixed sector count as both total and available space, whatever the store
    /// holds.
    /// </summary>
    private void HandleGetVolumeSize(object sender, CBFSGetVolumeSizeEventArgs e)
    {
        try
        {
            LogCallback("dispatch callback: OnGetVolumeSize");

            e.TotalSectors = 0x10000000000L;
            e.AvailableSectors = 0x10000000000L;
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnGetVolumeSize: " + ex);
            throw;
        }
    }

    private void HandleGetVolumeLabel(object sender, CBFSGetVolumeLabelEventArgs e)
    {
        try
        {
            LogCallback("dispatch callback: OnGetVolumeLabel");

            e.Buffer = VolumeLabel;
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnGetVolumeLabel: " + ex);
            throw;
        }
    }

    /// <summary>
    /// Keeps the new label and writes the settings through SettingsFile.Update. This handler does
    /// not re-add the mount point, even though VolumeLocation now reads differently for network
    /// drives.
    /// </summary>
    private void HandleSetVolumeLabel(object sender, CBFSSetVolumeLabelEventArgs e)
    {
        try
        {
            LogCallback("dispatch callback: OnSetVolumeLabel");

            VolumeLabel = e.VolumeLabel;

            SettingsFile.Update(this);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnSetVolumeLabel: " + ex);
            throw;
        }
    }

    /// <summary>
    /// Parses the first eight characters of instanceId as hexadecimal. Example: "0000001f" gives
    /// 31. Values above 0x7FFFFFFF come out negative. A shorter or non-hex id throws, and the error
    /// is logged and rethrown.
    /// </summary>
    private void HandleGetVolumeId(object sender, CBFSGetVolumeIdEventArgs e)
    {
        try
        {
            LogCallback("dispatch callback: OnGetVolumeId");

            e.VolumeId = Convert.ToInt32(instanceId.Substring(0, 8), 16);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnGetVolumeId: " + ex);
            throw;
        }
    }

    /// <summary>
    /// A directory is created in the index at once, and a nonzero result is returned to the driver
    /// without allocating a context. A file is not created remotely here: it gets an empty temp
    /// file and is marked modified, so close will upload it.
    /// </summary>
    private void HandleCreateFile(object sender, CBFSCreateFileEventArgs args)
    {
        OpenFileContext fileContext = null;

        try
        {
            bool isdir = (args.Attributes & (long)FileAttributes.Directory) != 0;

            if (AppConfig.Current.DriverLogging == 0)
            {
                bool readAccess = (args.DesiredAccess & GenericReadAccess) != 0;
                bool writeAccess = (args.DesiredAccess & GenericWriteAccess) != 0;
                bool shareRead = (args.ShareMode & (int)(FileShare.Read)) != 0;
                bool shareWrite = (args.ShareMode & (int)(FileShare.Write)) != 0;

                string kind = isdir ? "folder" : "file";

                LogCallback(String.Format(StringTable.Get(5328), kind, args.FileName, readAccess) +
                            String.Format(StringTable.Get(5347), writeAccess, shareRead, shareWrite));
            }

            var normalized_name = NormalizePath(args.FileName);

            //create file context for this request
            fileContext = new OpenFileContext(accountPath, volumeSettings.Bucket, normalized_name, CreateTempFilePath());

            // Files always get 0 here; only directories touch the index.
            var result = isdir ? m_index.CreateDirectory(normalized_name) : 0;

            if (result != 0)
            {
                args.ResultCode = result;
                return;
            }

            if (cachePolicy.IsActive)
                m_caches.Register(normalized_name, isdir);

            if (!isdir)
            {
                // Set even when nothing is written later, so an empty new file still reaches the
                // upload queue at close.
                fileContext.IsModified = true;

                //create local file
                File.Create(fileContext.TempFilePath).Close();
            }

            //return file context to driver
            args.FileContext = GCHandle.ToIntPtr(GCHandle.Alloc(fileContext));
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnCreateFile: " + ex);
            throw;
        }
    }

    /// <summary>
    /// Opening fetches no data. The context is marked IsExisting with a fresh temp path, and
    /// RemoteSize stays unresolved until a read or close needs it. One name taken from the string
    /// table returns with no context at all.
    /// </summary>
    private void HandleOpenFile(object sender, CBFSOpenFileEventArgs args)
    {
        OpenFileContext file = null;

        try
        {
            if (args.FileName.Equals(StringTable.Get(5181)))
            {
                return;
            }

            if (AppConfig.Current.DriverLogging == 0)
            {
                bool readAccess = (args.DesiredAccess & GenericReadAccess) != 0;
                bool writeAccess = (args.DesiredAccess & GenericWriteAccess) != 0;
                bool shareRead = (args.ShareMode & (int)(FileShare.Read)) != 0;
                bool shareWrite = (args.ShareMode & (int)(FileShare.Write)) != 0;

                LogCallback(string.Format(StringTable.Get(5183), args.FileName, readAccess) + string.Format(StringTable.Get(5211), writeAccess, shareRead, shareWrite));
            }

            var normalized = NormalizePath(args.FileName);

            file = new OpenFileContext(accountPath, volumeSettings.Bucket, normalized, CreateTempFilePath()) { IsExisting = true };

            args.FileContext = GCHandle.ToIntPtr(GCHandle.Alloc(file));
        }
        catch (Exception ex)
        {
            AppLogger.LogError(string.Format(StringTable.Get(5234), ex));
            throw;
        }
    }

    /// <summary>
    /// Closes the handle's streams first. A modified file is then merged by PersistOnClose and
    /// queued for upload. An unmodified one just loses its temp file. Last, the GCHandle from
    /// create or open is freed and FileContext is cleared, so the pointer cannot be unwrapped
    /// again.
    /// </summary>
    private void HandleCloseFile(object sender, CBFSCloseFileEventArgs args)
    {
        var handle = new GCHandle();

        try
        {
            // A name matching this table entry returns before anything is unwrapped or freed.
            if (args.FileName.Equals(StringTable.Get(4996)))
                return;

            // Unwrap throws if the context is zero or no longer holds a handle object.
            var file = Unwrap(args.FileContext);

            LogCallback(string.Format("dispatch callback: OnCloseFile {0}, N: {1}", args.FileName, file.IsModified));

            file.Close();

            if (file.IsModified)
            {
                PersistOnClose(file);
                file.ReleaseCache();
                file.Detach();
                // The context is queued only after PersistOnClose has pointed TempFilePath at the
                // merged content.
                m_storage.Enqueue(file, true);
            }
            else
            {
                file.DeleteTempFile();
            }

            handle = GCHandle.FromIntPtr(args.FileContext);
            handle.Free();

            args.FileContext = IntPtr.Zero;
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnCloseFile: " + ex);
            throw;
        }
    }

    /// <summary>
    /// Builds the complete content of an opened existing file so that a partial edit uploads as a
    /// whole file. The base is a queued upload's temp file when one exists, otherwise a download
    /// when NeedsDownload says so. The size change and each written range are applied on top, and
    /// TempFilePath is switched to the base. New files return at once because their own temp file
    /// already holds everything. When no base is needed, the handle's temp file is uploaded as is.
    /// </summary>
    private void PersistOnClose(OpenFileContext file)
    {
        if (!file.IsExisting) return;

        string cache;
        OpenFileContext pending = m_storage.Get(file.Path);

        if (null != pending)
        {
            cache = pending.TempFilePath;

            // The queued entry receives a new temp path before it is released, so its old file now
            // serves only as the base for this handle.
            pending.Detach();
            pending.TempFilePath = CreateTempFilePath();
            m_storage.Release(pending);
        }
        else
        {
            if (!NeedsDownload(file)) return;

            cache = CreateTempFilePath();

            // -1 means the remote size is not known yet; the index is asked once and the result is
            // kept on the context.
            if (-1L == file.RemoteSize)
            {
                FileEntry remote = m_index.ResolveEntry(file.Path);
                if (null != remote)
                {
                    file.RemoteSize = remote.Size;
                }
            }

            m_index.Download(file.Path, file.RemoteSize, cache);
        }

        using (var cachedStream = new FileStream(cache, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            // Matches the base length to the handle's stream so truncation or extension carries
            // over before the ranges are copied.
            if (file.SizeChanged)
            {
                cachedStream.Position = file.LocalStream.Length;
                cachedStream.SetLength(file.LocalStream.Length);
                cachedStream.Flush();
            }

            foreach (ByteRange chunk in file.WrittenRanges)
            {
                byte[] data = new byte[chunk.Length];

                file.LocalStream.Seek(chunk.Offset, SeekOrigin.Begin);
                int readbytes = file.LocalStream.Read(data, 0, chunk.Length);

                // A short read logs and returns before ResetRanges and the TempFilePath switch, so
                // the handle keeps its own temp file.
                if (chunk.Length != readbytes)
                {
                    AppLogger.LogError(StringTable.Get(4887));
                    return;
                }

                cachedStream.Seek(chunk.Offset, SeekOrigin.Begin);
                cachedStream.Write(data, 0, readbytes);
                cachedStream.Flush();
            }
        }

        // The ranges are now part of the base, so they are cleared and the context is pointed at
        // the merged file.
        file.ResetRanges();
        file.TempFilePath = cache;
    }

    /// <summary>
    /// Decides whether the remote content must be fetched before local writes are merged on close.
    /// No download is needed for new files, files whose temp file is not open, empty files, or remote
    /// entries that are missing or empty. Otherwise a size mismatch forces one. When sizes match,
    /// the download is skipped only if the written ranges, taken in order, cover the file from 0
    /// with no gap. Example: remote size 100 and ranges (0,60),(60,40) give covered = 100, so no
    /// download. Ranges (0,60),(70,30) hit a gap at 60, so a download is needed.
    /// </summary>
    private bool NeedsDownload(OpenFileContext file)
    {
        if (!file.IsExisting) return false;

        if (!file.IsTempFileOpen) return false;

        if (file.Size == 0L) return false;

        // Uses the cached lookup, so the size may be one recorded by OnStoreChanged or
        // HandleSetFileSize rather than a fresh value from the index.
        FileEntry remote = ResolveEntry(file.Path);
        if (null == remote) return false;

        if (remote.Size == 0L) return false;

        if (file.Size != remote.Size) return true;

        long covered = 0L;
        foreach (ByteRange chunk in file.WrittenRanges)
        {
            if (covered != chunk.Offset)
            {
                return true;
            }

            covered += chunk.Length;
        }

        return covered != remote.Size;
    }

    /// <summary>
    /// Only a valid entry sets FileExists, so a placeholder from ResolveEntry reports the name as
    /// missing. Attributes are only Directory or Normal, and FileId is always 0.
    /// </summary>
    private void HandleGetFileInfo(object sender, CBFSGetFileInfoEventArgs args)
    {
        try
        {
            FileEntry fileInfo = ResolveEntry(args.FileName);

            if (fileInfo.IsValid)
            {
                args.FileExists = true;
                args.Size = fileInfo.Size;
                args.AllocationSize = fileInfo.Size;
                args.LastWriteTime = fileInfo.LastWriteTime;
                args.Attributes = fileInfo.IsDirectory ? (long)FileAttributes.Directory : (long)FileAttributes.Normal;
                args.FileId = 0;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError(string.Format(StringTable.Get(4862), args.FileName, ex));
            throw;
        }
    }

    /// <summary>
    /// Checks the cache first when cachePolicy.IsEnabled, and asks the index on a miss. A name the
    /// index lacks gets a placeholder with IsValid false and the unnormalized name as Path. The
    /// result, placeholder included, is cached, so repeated lookups of a missing name are answered
    /// from the cache until it changes.
    /// </summary>
    private FileEntry ResolveEntry(string fileName)
    {
        string normalized = NormalizePath(fileName);

        LogCallback(StringTable.Get(4676) + normalized);

        FileEntry result = null;
        if (cachePolicy.IsEnabled)
        {
            result = m_caches.FindFile(normalized);
        }

        if (null != result)
        {
            AppLogger.LogDebug(StringTable.Get(4714) + normalized);
            return result;
        }

        FileEntry entry = m_index.ResolveEntry(normalized);
        if (null == entry)
        {
            entry = new FileEntry();
            entry.Path = fileName;
            entry.IsValid = false;
        }

        result = entry;

        if (cachePolicy.IsEnabled)
        {
            m_caches.UpdateFile(normalized, result);
        }

        AppLogger.LogDebug(StringTable.Get(4485) + normalized);
        return result;
    }

    /// <summary>
    /// A zero context is ignored; otherwise the enumerator handle pinned by
    /// HandleEnumerateDirectory is freed.
    /// </summary>
    private void FreeEnumeratorObj(IntPtr enumerationContext)
    {
        if (IntPtr.Zero == enumerationContext) return;

        if (GCHandle.FromIntPtr(enumerationContext).IsAllocated)
        {
            GCHandle.FromIntPtr(enumerationContext).Free();
        }
    }

    /// <summary>
    /// The driver calls this repeatedly and each call yields at most one entry. The first call,
    /// with a zero context, builds the listing and pins its enumerator as EnumerationContext. Later
    /// calls advance that enumerator past entries that fail the mask or are invalid. When none
    /// remain, the handle is freed and the context cleared. Restart frees the old enumerator so the
    /// listing is built again.
    /// </summary>
    private void HandleEnumerateDirectory(object sender, CBFSEnumerateDirectoryEventArgs args)
    {
        try
        {
            if(args.Restart)
            {
                FreeEnumeratorObj(args.EnumerationContext);
                args.EnumerationContext = IntPtr.Zero;
            }

            var files = new ItemCache();

            string normalized = NormalizePath(args.DirectoryName);

            if (IntPtr.Zero == args.EnumerationContext)
            {
                LogCallback("dispatch callback: OnEnumerateDirectory" + string.Format(" FN: {0}, Mask: {1}, Restart: {2}", args.FileName, args.Mask, args.Restart));

                if (cachePolicy.ListingCacheEnabled)
                {
                    files = m_caches.GetListing(normalized);
                }

                // A listing not marked dirty is rebuilt from the index, and cached entries the
                // index lacks are kept by path. The merged listing is stored back and marked
                // dirty, so the next enumeration uses it without asking the index.
                if (!files.IsDirty)
                {
                    FileEntry[] cached = files.Items;

                    files = m_index.ListDirectory(normalized);

                    for (int i = 0; i < cached.Length; i++)
                    {
                        var entry = cached[i];
                        if (null == files.Find(entry.Path))
                        {
                            files.Put(entry);
                        }
                    }

                    if (cachePolicy.ListingCacheEnabled)
                    {
                        m_caches.SetListing(normalized, files);
                    }

                    files.IsDirty = true;
                }

                args.EnumerationContext = GCHandle.ToIntPtr(GCHandle.Alloc(files.Items.GetEnumerator()));

                // A listing with a label returns that name on the first call; the pinned
                // enumerator then yields the items on later calls.
                if (files.HasLabel)
                {
                    args.FileFound = true;
                    args.FileName = files.Label;
                    return;
                }
            }

            var hEnum = GCHandle.FromIntPtr(args.EnumerationContext);

            var enumerator = (IEnumerator)hEnum.Target;

            FileEntry fileToReturn = null;

            // An empty mask is replaced with a default mask from the string table.
            var filter = new NameFilter(string.IsNullOrEmpty(args.Mask) ? StringTable.Get(3858) : args.Mask);

            while (enumerator.MoveNext())
            {
                fileToReturn = (FileEntry)enumerator.Current;
                if (filter.IsMatch(fileToReturn.Path) && fileToReturn.IsValid)
                {
                    break;
                }
                fileToReturn = null;
            }

            args.FileFound |= (fileToReturn != null);

            if (args.FileFound)
            {
                // A queued upload for the entry wins for size, so a listing shows the pending size
                // before the upload finishes. The listing item itself is updated too.
                var source = m_storage.Get(NormalizePath(args.DirectoryName + PathNormalizer.VirtualSeparator + fileToReturn.Path));
                if (null != source)
                {
                    fileToReturn.Size = source.Size;
                }
                args.Size = fileToReturn.Size;
                args.AllocationSize = fileToReturn.Size;
                args.LastWriteTime = fileToReturn.LastWriteTime;
                args.Attributes = fileToReturn.IsDirectory ? (long)FileAttributes.Directory : (long)FileAttributes.Normal;
                args.FileName = fileToReturn.Path;
            }
            else
            {
                FreeEnumeratorObj(args.EnumerationContext);
                args.EnumerationContext = IntPtr.Zero;
            }

            // The "." entry always gets Hidden and System, replacing the attributes set above.
            if ("." == args.FileName)
            {
                args.Attributes = (long)(FileAttributes.Hidden | FileAttributes.System);
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnEnumerateDirectory: " + ex);
            throw;
        }
    }

    private void HandleCloseDirectoryEnumeration(object sender, CBFSCloseDirectoryEnumerationEventArgs args)
    {
        try
        {
            LogCallback("dispatch callback: OnCloseDirectoryEnumeration" + " DN: " + args.DirectoryName);

            FreeEnumeratorObj(args.EnumerationContext);
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnCloseDirectoryEnumeration: " + ex);
            throw;
        }
    }

    private void HandleSetAllocationSize(object sender, CBFSSetAllocationSizeEventArgs args)
    {
        //callback is unused
    }

    /// <summary>
    /// Resizes the handle's temp stream and flags SizeChanged, so close resizes the merge base too.
    /// The cache gets the new size at once when cachePolicy.IsActive. Example: an open temp file of
    /// 100 bytes resized to 60 gives remote 100 and Size 60, so the handle is marked modified;
    /// resized to 100, it is not.
    /// </summary>
    private void HandleSetFileSize(object sender, CBFSSetFileSizeEventArgs args)
    {
        OpenFileContext file = null;
        long remote = -1;

        try
        {
            LogCallback("dispatch callback: OnSetFileSize" + string.Format(" FN: {0}, Size: {1}", args.FileName, args.Size));

            file = Unwrap(args.FileContext);

            if (cachePolicy.IsActive)
            {
                m_caches.UpdateFile(file.Path, new FileEntry { Size = args.Size });
            }

            file.SizeChanged = true;

            remote = file.IsTempFileOpen ? file.Size : -1;

            // Same lock as HandleWriteFile, so a resize never interleaves with a write's seek and
            // range record.
            lock (file.WrittenRanges)
            {
                file.LocalStream.Position = args.Size;
                file.LocalStream.SetLength(args.Size);
                file.LocalStream.Flush();
            }

            // remote holds the size before truncation when the temp file is open, else -1. A resize
            // therefore counts as a change unless the final size equals that value; earlier changes
            // of the handle still count.
            file.IsModified |= file.Size != remote;

            // A new file's handle holds all of its content, so a queued upload for the path is
            // dropped and the upload built at close replaces it. An opened file keeps it: close
            // takes it as the base that the resize and the writes apply to.
            if (!file.IsExisting && null != m_storage.Get(file.Path))
            {
                m_storage.Remove(file.Path);
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnSetFileSize: " + ex);
            throw;
        }
    }

    /// <summary>
    /// Only LastWriteTime is applied, both to this handle and to any queued upload for the same
    /// path. Creation time, access time and attributes are only logged.
    /// </summary>
    private void HandleSetFileAttributes(object sender, CBFSSetFileAttributesEventArgs args)
    {
        OpenFileContext file = null, pathFound = null;

        try
        {
            LogCallback("dispatch callback: OnSetFileAttributes" + string.Format(" FN: {0}, CreationTime: {1}", args.FileName, args.CreationTime) +
                        string.Format(", LastAccessTime: {0}, LastWriteTime: {1}, Attributes: {2}", args.LastAccessTime, args.LastWriteTime, args.Attributes));

            file = Unwrap(args.FileContext);

            file.LastWriteTime = args.LastWriteTime;

            pathFound = m_storage.Get(file.Path);

            if (pathFound != null)
            {
                pathFound.LastWriteTime = args.LastWriteTime;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError(String.Format("error processing callback OnSetFileAttributes: {0}", ex));
            throw;
        }
    }

    private void HandleCanFileBeDeleted(object sender, CBFSCanFileBeDeletedEventArgs args)
    {
        try
        {
            LogCallback("dispatch callback: OnCanFileBeDeleted" + " FN: " + args.FileName);

            // Every delete request is allowed; HandleDeleteFile does the checks.
            args.CanBeDeleted = true;
        }
        catch (Exception ex)
        {
            AppLogger.LogError("error processing callback OnCanFileBeDeleted: " + ex);
            throw;
        }
    }

    /// <summary>
    /// Uses the resolved entry to choose between directory and file deletion. A missing name
    /// resolves to a placeholder that is not a directory, so it goes through DeleteFile. The queued
    /// upload for the path is removed whatever the index returns. The cache entry is dropped only
    /// on success, and a nonzero result is passed to the driver.
    /// </summary>
    private void HandleDeleteFile(object sender, CBFSDeleteFileEventArgs args)
    {
        string normalized = null;
        var file = ResolveEntry(args.FileName);

        try
        {
            string operation = file.IsDirectory ? "Delete directory" : "Delete file";

            LogCallback(operation + StringTable.Get(3096) + args.FileName);

            normalized = NormalizePath(args.FileName);

            int deleteResult = file.IsDirectory
                ? m_index.DeleteDirectory(normalized)
                : m_index.DeleteFile(normalized);

            m_storage.Remove(normalized);

            if (deleteResult == 0)
            {
                if (cachePolicy.IsActive)
                {
                    m_caches.DeleteFile(normalized);
                }
            }
            else
            {
                args.ResultCode = deleteResult;
            }
        }
        catch (Exception ex)
        {
            AppLogger.LogError(string.Format("error processing callback OnDeleteFile {0}", ex));

            throw;
        }
    }

    /// <summary>
    /// For a folder, queued uploads under the old path are moved first, then the index renames the
    /// folder. If that fails, the uploads are moved back and code 31 is returned. A file goes
    /// through RenameFile, and its nonzero status becomes the result code.
    /// </summary>
    private void HandleRenameOrMoveFile(object sender, CBFSRenameOrMoveFileEventArgs args)
    {
        int actionResult = 0;

        try
        {
            var file = ResolveEntry(args.FileName);

            string normalized = NormalizePath(args.FileName);
            string newName = NormalizePath(args.NewFileName);

            LogCallback(StringTable.Get(3146) + normalized + StringTable.Get(3157) + newName);

            if (file.IsDirectory)
            {
                OpenFileContext[] files = m_storage.FindAll(normalized);

                for (int i = 0; i < files.Length; i++)
                {
                    var item = files[i];
                    // Keeps the part after the old folder path. Example: old folder P, new folder
                    // Q and a queued item at P + rest give Q + rest.
                    var item_new_name = newName + item.Path.Substring(normalized.Length);

                    int ignored;
                    RenameFile(item.Path, item_new_name, out ignored);
                }

                if (m_index.RenameDirectory(normalized, newName))
                {
                    if (cachePolicy.IsActive)
                    {
                        m_caches.MoveFile(normalized, newName);
                    }
                }
                else
                {
                    // The folder keeps its name, so the queued uploads moved above go back under it.
                    foreach (var item in m_storage.FindAll(newName))
                    {
                        int ignored;
                        RenameFile(item.Path, normalized + item.Path.Substring(newName.Length), out ignored);
                    }
                    args.ResultCode = 31;
                }

                return;
            }

            if (RenameFile(normalized, newName, out actionResult))
            {
                return;
            }

            //set result
            args.ResultCode = actionResult;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(string.Format("error processing callback OnRenameOrMoveFile: {0}", ex));
            throw;
        }
    }

    /// <summary>
    /// Three routes, tried in turn. A queued upload that is not yet uploading is retargeted in
    /// place. One that is uploading is renamed through the store, with deletion of the old index
    /// entry as the callback. With no queued entry, or if the store rename returns false, the index
    /// renames the entry. Returns true on success; otherwise result holds the index status.
    /// </summary>
    private bool RenameFile(string oldPath, string newName, out int result)
    {
        result = 0;

        var pathFound = m_storage.Get(oldPath);
        if (pathFound != null)
        {
            if (!pathFound.IsUploading)
            {
                pathFound.Path = newName;

                if (pathFound.HasTransfer)
                {
                    pathFound.Transfer.Key = newName;
                }

                // The transfer key now points at the new name, so the old remote entry is removed
                // instead of being renamed.
                m_index.DeleteFile(oldPath);

                if (cachePolicy.IsActive)
                {
                    m_caches.MoveFile(oldPath, newName);
                }

                return true;
            }

            if (m_storage.Rename(oldPath, newName, () => m_index.DeleteFile(oldPath)))
            {
                if (cachePolicy.IsActive)
                {
                    m_caches.MoveFile(oldPath, newName);
                }

                return true;
            }
        }

        int status = m_index.RenameEntry(oldPath, newName);
        if (status == 0)
        {
            if (cachePolicy.IsActive)
            {
                m_caches.MoveFile(oldPath, newName);
            }

            return true;
        }

        result = status;
        return false;
    }

    /// <summary>
    /// Sources are tried in this order: the queued upload's temp file, the handle's writes past the
    /// remote size, the memory cache (with an optional whole-file load), then a ranged transfer
    /// from the index. The last two are overlaid with the handle's unsaved writes. Any failure
    /// releases the handle's cache and rethrows to the driver.
    /// </summary>
    private void HandleReadFile(object sender, CBFSReadFileEventArgs args)
    {
        string tempPath = null;
        int downloadResult = 0;

        OpenFileContext file = null;

        // Cleared first, so every early return reports no data.
        args.BytesRead = 0;

        try
        {
            try
            {
                file = Unwrap(args.FileContext);
            }
            catch (Exception ex)
            {
                AppLogger.LogError(string.Format("failed to read file context {0} : {1}", args.FileName, ex));
                throw;
            }

            try
            {
                if (-1L == file.RemoteSize)
                {
                    var remote = m_index.ResolveEntry(file.Path);
                    if (null != remote)
                    {
                        file.RemoteSize = remote.Size;
                        file.IsUnavailable = remote.IsUnavailable;
                    }
                }

                // A remote entry flagged unavailable is treated as not ready. The read returns no
                // data and no error code.
                if (file.IsUnavailable)
                {
                    AppLogger.LogWarning("file is not ready! " + args.FileName + StringTable.Get(2573));

                    return;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(String.Format("Read: Failed to retrieve file size for {0}: {1}", args.FileName, ex));
                throw;
            }

            // Index 0 of this buffer matches args.Position in the file; every source below fills
            // it that way.
            byte[] buffer = new byte[args.BytesToRead];

            try
            {
                if (null != m_storage.Get(file.Path))
                {
                    using (var fileStream = new FileStream(m_storage.Get(file.Path).TempFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        fileStream.Seek(args.Position, SeekOrigin.Begin);

                        args.BytesRead = fileStream.Read(buffer, 0, (int)args.BytesToRead);
                    }

                    // Only the bytes actually read are copied. The queued temp file serves the
                    // read on its own, and the handle's written ranges are not overlaid in this
                    // branch.
                    Marshal.Copy(buffer, 0, args.Buffer, (int)args.BytesRead);

                    return;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(String.Format(StringTable.Get(2437), args.FileName, ex));
                throw;
            }

            try
            {
                // A request that starts at or past the remote size can only come from this handle's
                // written ranges. If none overlap, the read returns with zero bytes. One that only
                // runs past it reads the remote part below.
                if (args.Position >= file.RemoteSize)
                {
                    if (GetFromLocalCache(buffer, args.Position, (int)args.BytesToRead, file))
                    {
                        // Any overlap reports the full request length. Bytes outside the written
                        // ranges stay zero from the new buffer.
                        args.BytesRead = args.BytesToRead;

                        Marshal.Copy(buffer, 0, args.Buffer, (int)args.BytesRead);
                    }

                    return;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(String.Format("Read: Failed to compare file size for {0}: {1}", args.FileName, ex));
                throw;
            }

            // The in-memory cache is used only when it is enabled and the remote size is at most
            // MemoryCacheMaxFileMb megabytes. Example: 10 allows up to 10,485,760 bytes.
            bool usememcache = cachePolicy.MemoryCacheEnabled && !(file.RemoteSize > cachePolicy.MemoryCacheMaxFileMb * 1024 * 1024);

            try
            {
                if (usememcache)
                {
                    int readbytes = m_caches.Store.Read(file.Path, args.Position, (int)args.BytesToRead, buffer);

                    // Checked again under MemorySync because another read on this handle may have
                    // loaded the file while this one waited, which avoids a second download.
                    if (readbytes <= 0 && cachePolicy.LoadWholeFiles)
                    {
                        lock (file.MemorySync)
                        {
                            readbytes = m_caches.Store.Read(file.Path, args.Position, (int)args.BytesToRead, buffer);

                            // The whole file is downloaded only if it is at most WholeFileMaxMb
                            // megabytes. Larger files fall through to ranged reads.
                            if (readbytes <= 0 && !(file.RemoteSize > cachePolicy.WholeFileMaxMb * 1024 * 1024))
                            {
                                tempPath = CreateTempFilePath();

                                downloadResult = m_index.Download(file.Path, file.RemoteSize, tempPath);

                                // A failed download returns its code to the driver with no bytes.
                                if (0 != downloadResult)
                                {
                                    args.ResultCode = downloadResult;
                                    return;
                                }

                                m_caches.Store.Load(file.Path, tempPath);
                                readbytes = m_caches.Store.Read(file.Path, args.Position, (int)args.BytesToRead, buffer);
                                m_caches.Store.Trim();
                            }
                        }
                    }

                    // Only a full-length memory read is used; anything shorter falls through to
                    // the ranged transfer, which fetches the whole request again.
                    if (readbytes == args.BytesToRead)
                    {
                        args.BytesRead = readbytes;

                        if (GetFromLocalCache(buffer, args.Position, (int)args.BytesToRead, file))
                        {
                            args.BytesRead = args.BytesToRead;
                        }

                        Marshal.Copy(buffer, 0, args.Buffer, (int)args.BytesRead);

                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(String.Format(StringTable.Get(2511), args.FileName, ex));
                throw;
            }

            try
            {
                lock (file.CacheSync)
                {
                    // RangeCache is kept between reads of this handle. One not positioned at this
                    // read's offset is released, so only a read continuing where the last one
                    // ended reuses it.
                    if (null != file.RangeCache && !file.RangeCache.IsAtPosition(args.Position))
                    {
                        file.RangeCache.Release();

                        file.RangeCache = null;
                    }

                    int readbytes = 0;
                    if (m_index.TransferData(file.Path, args.Position, buffer, (int)args.BytesToRead, ref readbytes, ref file.RangeCache))
                    {
                        args.BytesRead = readbytes;

                        // Records this read's position and count, which IsAtPosition checks on the
                        // next read.
                        file.RangeCache.SetEndPosition(args.Position, (int)args.BytesRead);

                        if (usememcache)
                        {
                            // Data fetched by range also fills the memory cache when it is in use,
                            // so later reads of the same bytes skip the transfer.
                            m_caches.Store.Write(file.Path, args.Position, buffer);
                        }
                    }
                }

                if (GetFromLocalCache(buffer, args.Position, (int)args.BytesToRead, file))
                {
                    args.BytesRead = args.BytesToRead;
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogError(String.Format(StringTable.Get(2540), args.FileName, ex));
                throw;
            }

            Marshal.Copy(buffer, 0, args.Buffer, (int)args.BytesRead);
        }
        catch (Exception ex)
        {
            // Errors from releasing the cache are swallowed so the original exception is the one
            // logged and rethrown.
            try
            {
                if (null != file)
                {
                    file.ReleaseCache();
                }
            }
            catch
            {
            }

            AppLogger.LogError(string.Format(StringTable.Get(2313), ex));
            throw;
        }
    }

    /// <summary>
    /// Overlays bytes this handle has written onto a buffer already filled from elsewhere, so reads
    /// see unsaved writes. Returns true only if at least one written range overlapped the request.
    /// The source is the handle's own temp file when it is open, otherwise the temp file
    /// of the queued upload for the same path. With neither, nothing is copied. Example: request
    /// start 100, length 50, and a written range at offset 80 with length 40. Only the second test
    /// matches, so 20 bytes are read from file offset 100 into buffer index 0.
    /// </summary>
    private bool GetFromLocalCache(byte[] buffer, long start, int length, OpenFileContext file)
    {
        bool result = false;

        if (!file.IsTempFileOpen && null == m_storage.Get(file.Path))
        {
            return result;
        }

        try
        {
            string source = file.IsTempFileOpen ? file.TempFilePath : m_storage.Get(file.Path).TempFilePath;

            using (var localStream = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Exclusive end of the request.
                long localend = start + length;

                // Writes of the handle on other threads add to the ranges, so a copy taken under
                // the handle's lock is walked.
                ByteRange[] ranges;
                lock (file.WrittenRanges) ranges = file.WrittenRanges.ToArray();

                foreach (ByteRange chunk in ranges)
                {
                    long start_position_in_file = 0;
                    int available_space_to_read = 0;
                    int start_position = 0;

                    // The four tests run in order and the last match sets the file offset, count
                    // and buffer index. Example: start 100, length 50 and a range at 80 of length
                    // 100: test two gives 80 bytes, then test four cuts that to the 50 requested.
                    // A range at 120 of length 60 matches test three: 30 bytes from offset 120
                    // into buffer index 20.
                    if (chunk.Offset >= start && chunk.Offset + chunk.Length < localend)
                    {
                        start_position_in_file = chunk.Offset;
                        available_space_to_read = chunk.Length;
                        start_position = (int)(chunk.Offset - start);
                    }

                    if (chunk.Offset <= start && chunk.Offset + chunk.Length > start)
                    {
                        start_position_in_file = start;
                        available_space_to_read = (int)(chunk.Offset + chunk.Length - start);
                        start_position = 0;
                    }

                    if (chunk.Offset >= start && localend > chunk.Offset)
                    {
                        start_position_in_file = chunk.Offset;
                        available_space_to_read = (int)(Math.Min(localend, chunk.Offset + chunk.Length) - chunk.Offset);
                        start_position = (int)(chunk.Offset - start);
                    }

                    if (chunk.Offset <= start && localend < chunk.Offset + chunk.Length)
                    {
                        start_position_in_file = start;
                        available_space_to_read = length;
                        start_position = 0;
                    }

                    if (available_space_to_read > 0)
                    {
                        localStream.Seek(start_position_in_file, SeekOrigin.Begin);
                        localStream.Read(buffer, start_position, available_space_to_read);
                        result = true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged and the current result returned, so a partial overlay may
            // already be in the buffer.
            AppLogger.LogError(string.Format(StringTable.Get(1741), ex));
        }

        return result;
    }

    /// <summary>
    /// Nothing is sent remotely here. Bytes go to the handle's temp stream at the requested
    /// position, and the range is recorded with the count actually written, taken from the stream
    /// position. Close later merges those ranges.
    /// </summary>
    private void HandleWriteFile(object sender, CBFSWriteFileEventArgs args)
    {
        long offset;
        byte[] buffer = null;
        IntPtr p = default(IntPtr);
        try
        {
            OpenFileContext file = Unwrap(args.FileContext);

            // The driver calls on several threads at once, so the handle's seek, write and range
            // list are used by one of them at a time.
            lock (file.WrittenRanges)
            {
                file.LocalStream.Seek(args.Position, SeekOrigin.Begin);
                offset = file.LocalStream.Position;

                //destination
                buffer = new byte[args.BytesToWrite];
                p = args.Buffer;
                Marshal.Copy(p, buffer, 0, (int)args.BytesToWrite);

                file.LocalStream.Write(buffer, 0, (int)args.BytesToWrite);
                args.BytesWritten = (int)(file.LocalStream.Position - offset);
                file.LocalStream.Flush();
                file.WrittenRanges.Add(new ByteRange(args.Position, (int)args.BytesWritten));
            }

            // A short write does not mark the file modified.
            file.IsModified |= args.BytesWritten == args.BytesToWrite;
        }
        catch (Exception ex)
        {
            AppLogger.LogError(string.Format(StringTable.Get(1449), ex));
            throw;
        }
    }

    /// <summary>
    /// When the listing cache is on and its listing is marked dirty, the answer is whether it holds
    /// no valid item. Otherwise the index is asked.
    /// </summary>
    private void HandleIsDirectoryEmpty(object sender, CBFSIsDirectoryEmptyEventArgs args)
    {
        string normalized = null;
        ItemCache files = null;

        try
        {
            LogCallback("dispatch callback: OnIsDirectoryEmpty " + args.DirectoryName);

            normalized = NormalizePath(args.DirectoryName);

            if (cachePolicy.ListingCacheEnabled)
            {
                files = m_caches.GetListing(normalized);
                if (files.IsDirty)
                {
                    args.IsEmpty = !files.Items.Any(file => file.IsValid);
                    return;
                }
            }

            args.IsEmpty = m_index.IsEmpty(normalized);
        }
        catch (Exception ex)
        {
            AppLogger.LogError(string.Format(StringTable.Get(1281), ex));
            throw;
        }
    }

    #endregion Driver Events

    // Utility methods
    public string VolumeLabel
    {
        // An explicit label wins. Otherwise the label is derived from the bucket and virtual root,
        // with each separator replaced by a table string, and cut to at most 31 characters.
        // Example: a 40-character result keeps its first 31.
        get
        {
            if (!string.IsNullOrEmpty(drive_label_))
            {
                return drive_label_;
            }
            // With no bucket the label is a short hash of instanceId, so it stays the same
            // for this instance.
            if (string.IsNullOrEmpty(volumeSettings.Bucket))
            {
                return HashHelper.ComputeShortHash(instanceId);
            }
            string path = volumeSettings.Bucket + (string.IsNullOrEmpty(volumeSettings.VirtualRoot) ? string.Empty : StringTable.Get(1356) + volumeSettings.VirtualRoot.Replace(PathNormalizer.Separator, StringTable.Get(1356)));

            return path.Substring(0, Math.Min(31, path.Length));
        }
        set
        {
            drive_label_ = value;
        }
    }

    private string drive_label_;

    static string GenerateInstanceId()
    {
        return Identity.IdGenerator.NewShortId();
    }

    /// <summary>
    /// Free-text values are escaped with SecurityElement.Escape. Booleans are written as
    /// bool.ToString output, which bool.Parse in FromXml reads back, and driveKind as its integer
    /// value. The label written is the current VolumeLabel, derived or explicit.
    /// </summary>
    public string ToXml()
    {
        StringBuilder str = new StringBuilder();

        str.Append("<objDrive>");

        str.AppendFormat("<{0}>{1}</{0}>", "driveId", this.instanceId);
        str.AppendFormat("<{0}>{1}</{0}>", "driveGuid", this.sessionId);
        str.AppendFormat("<{0}>{1}</{0}>", "drivePath", SecurityElement.Escape(this.accountPath));
        str.AppendFormat("<{0}>{1}</{0}>", "driveSettings", SecurityElement.Escape(this.volumeSettings.Serialized));
        str.Append(this.storageOptions.ToXml());
        str.AppendFormat("<{0}>{1}</{0}>", "isReadOnly", this.isReadOnly);
        str.AppendFormat("<{0}>{1}</{0}>", "driveType", (int)this.driveKind);
        str.AppendFormat("<{0}>{1}</{0}>", "allowNetworkDrive", this.allowNetworkShare);
        str.AppendFormat("<{0}>{1}</{0}>", "driveIcon", SecurityElement.Escape(this.driveLetter));
        str.AppendFormat("<{0}>{1}</{0}>", "driveLabel", SecurityElement.Escape(this.VolumeLabel));
        str.AppendFormat("<{0}>{1}</{0}>", "isStoragePresent", this.verboseLogging);

        str.Append(this.cachePolicy.ToXml());

        str.Append("</objDrive>");
        return str.ToString();
    }

    /// <summary>
    /// driveGuid is optional, and a new Guid is used when it is missing. Every other element is
    /// required, and a missing one throws. Because the label is set through VolumeLabel, a derived
    /// label read back becomes an explicit label for the new object. Storage and cache options are
    /// read from the "driveCacheSettings" and "driverSettings" elements.
    /// </summary>
    public static VirtualDriveSession FromXml(string xmlText)
    {
        XmlElement doc = XmlSettingsDocument.Create(xmlText).RootElement;

        // The object initializer overwrites the instanceId generated by the field initializer.
        VirtualDriveSession result = new VirtualDriveSession { instanceId = doc["driveId"].InnerText };

        result.sessionId = doc["driveGuid"] == null ? Guid.NewGuid() : Guid.Parse(doc["driveGuid"].InnerText);
        result.accountPath = doc["drivePath"].InnerText;
        result.volumeSettings = VolumeSettings.Parse(doc["driveSettings"].InnerText);
        result.storageOptions = StorageOptions.FromXml(doc["driveCacheSettings"].OuterXml);
        result.isReadOnly = bool.Parse(doc["isReadOnly"].InnerText);
        result.driveLetter = doc["driveIcon"].InnerText;
        result.VolumeLabel = doc["driveLabel"].InnerText;
        result.verboseLogging = bool.Parse(doc["isStoragePresent"].InnerText);
        result.driveKind = (DriveType)int.Parse(doc["driveType"].InnerText);
        result.allowNetworkShare = bool.Parse(doc["allowNetworkDrive"].InnerText);
        result.cachePolicy = ClientSettings.FromXml(doc["driverSettings"].OuterXml);

        return result;
    }

    /// <summary>
    /// Builds a readable multi-line summary with labels from the string table. Drive kind and
    /// storage type are turned into text through SettingsStore and FileInfoLabels.
    /// </summary>
    public string DescribeConfig()
    {
        StringBuilder str = new StringBuilder();

        str.AppendLine(StringTable.Get(949) + accountPath);
        str.AppendLine(StringTable.Get(967) + volumeSettings.Serialized);
        str.AppendLine(StringTable.Get(976) + instanceId);
        str.AppendLine(string.Format(StringTable.Get(993), isReadOnly));
        str.AppendLine(StringTable.Get(1009) + SettingsStore.Instance[driveKind]);
        str.AppendLine(StringTable.Get(783) + driveLetter);
        str.AppendLine(StringTable.Get(799) + VolumeLabel);
        str.AppendLine(string.Format(StringTable.Get(814), verboseLogging));
        str.AppendLine(string.Format(StringTable.Get(829), allowNetworkShare));
        str.AppendLine(StringTable.Get(839));
        str.AppendLine(StringTable.Get(873) + FileInfoLabels.Names[storageOptions.Storage]);
        str.AppendLine(string.Format(StringTable.Get(883), storageOptions.Encrypted));
        str.AppendLine(string.Format(StringTable.Get(659), storageOptions.Compressed));
        str.AppendLine(string.Format(StringTable.Get(688), storageOptions.Deduplicated));
        str.AppendLine(StringTable.Get(711));
        str.AppendLine(string.Format(StringTable.Get(722), cachePolicy.IsEnabled));
        str.AppendLine(string.Format(StringTable.Get(761), cachePolicy.ListingCacheEnabled));
        str.AppendLine(string.Format(StringTable.Get(515), cachePolicy.MemoryCacheEnabled));
        str.AppendLine(string.Format(StringTable.Get(558), cachePolicy.MemoryCacheMaxFileMb));
        str.AppendLine(string.Format(StringTable.Get(577), cachePolicy.MaxSizeKb));
        str.AppendLine(string.Format(StringTable.Get(613), cachePolicy.LoadWholeFiles));
        str.AppendLine(string.Format(StringTable.Get(398), cachePolicy.WholeFileMaxMb));
        str.AppendLine(string.Format(StringTable.Get(420), cachePolicy.TimeoutSeconds));

        return str.ToString();
    }
}
