// Stand-in for callback.CBFSConnect.CBFS, the .NET class of the CBFS Connect file-system kernel driver, which
// cannot be had here. It holds only the members evrivan4xx uses (VirtualDriveSession.cs, ServiceManager.cs), written
// from those callers. There is no driver: a caller plays the operating system through the methods under
// "Operating system side", which raise the events in the order Windows uses, with unmanaged buffers for data.
// Failures are CallbackFS.ECBFSError with a Win32 code. It takes the licence key it is given and makes none.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using CallbackFS;

namespace callback.CBFSConnect
{
    public enum CBFSFileCaches { fcNone, fcWinCache }

    public enum CBFSSerializeEvents { seOnMultipleThreads }

    public class CBFSGetVolumeSizeEventArgs : EventArgs { public long TotalSectors { get; set; } public long AvailableSectors { get; set; } }
    public class CBFSGetVolumeLabelEventArgs : EventArgs { public string Buffer { get; set; } }
    public class CBFSSetVolumeLabelEventArgs : EventArgs { public string VolumeLabel { get; set; } }
    public class CBFSGetVolumeIdEventArgs : EventArgs { public int VolumeId { get; set; } }

    public class CBFSCreateFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public int DesiredAccess { get; set; }
        public long Attributes { get; set; }
        public int ShareMode { get; set; }
        public IntPtr FileContext { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSOpenFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public int DesiredAccess { get; set; }
        public int ShareMode { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CBFSCloseFileEventArgs : EventArgs { public string FileName { get; set; } public IntPtr FileContext { get; set; } }

    public class CBFSGetFileInfoEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public bool FileExists { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Attributes { get; set; }
        public long FileId { get; set; }
    }

    public class CBFSEnumerateDirectoryEventArgs : EventArgs
    {
        public string DirectoryName { get; set; }
        public string FileName { get; set; }
        public string Mask { get; set; }
        public bool Restart { get; set; }
        public IntPtr EnumerationContext { get; set; }
        public bool FileFound { get; set; }
        public long Size { get; set; }
        public long AllocationSize { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Attributes { get; set; }
    }

    public class CBFSCloseDirectoryEnumerationEventArgs : EventArgs { public string DirectoryName { get; set; } public IntPtr EnumerationContext { get; set; } }

    /// <summary>The service's handler reads nothing from it.</summary>
    public class CBFSSetAllocationSizeEventArgs : EventArgs { }

    public class CBFSSetFileSizeEventArgs : EventArgs { public string FileName { get; set; } public long Size { get; set; } public IntPtr FileContext { get; set; } }

    public class CBFSSetFileAttributesEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public DateTime CreationTime { get; set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
        public long Attributes { get; set; }
        public IntPtr FileContext { get; set; }
    }

    public class CBFSCanFileBeDeletedEventArgs : EventArgs { public string FileName { get; set; } public bool CanBeDeleted { get; set; } }
    public class CBFSDeleteFileEventArgs : EventArgs { public string FileName { get; set; } public int ResultCode { get; set; } }
    public class CBFSRenameOrMoveFileEventArgs : EventArgs { public string FileName { get; set; } public string NewFileName { get; set; } public int ResultCode { get; set; } }

    public class CBFSReadFileEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public IntPtr FileContext { get; set; }
        public long Position { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesToRead { get; set; }
        public long BytesRead { get; set; }
        public int ResultCode { get; set; }
    }

    public class CBFSWriteFileEventArgs : EventArgs
    {
        public IntPtr FileContext { get; set; }
        public long Position { get; set; }
        public IntPtr Buffer { get; set; }
        public long BytesToWrite { get; set; }
        public long BytesWritten { get; set; }
    }

    public class CBFSIsDirectoryEmptyEventArgs : EventArgs { public string DirectoryName { get; set; } public bool IsEmpty { get; set; } }

    public class CBFS
    {
        // Win32 access rights: FILE_GENERIC_READ, FILE_GENERIC_WRITE, DELETE.
        const int ReadAccess = 0x120089, WriteAccess = 0x120116, DeleteAccess = 0x10000, Modifying = 0x116 | DeleteAccess;
        // Windows service state reported for an installed driver: SERVICE_RUNNING.
        const int DriverRunning = 4;

        static readonly object gate = new object();
        // Per process: the driver modules installed for each product id.
        static readonly Dictionary<string, int> installed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // The instances that hold a storage, so a caller can reach a mounted drive by its mounting point.
        static readonly List<CBFS> live = new List<CBFS>();

        readonly string licenceKey;
        bool initialized;
        readonly List<string> mountingPoints = new List<string>();
        readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly List<Tuple<string, int, bool, int>> granted = new List<Tuple<string, int, bool, int>>(), denied = new List<Tuple<string, int, bool, int>>();
        readonly List<Node> nodes = new List<Node>();
        readonly List<Tuple<string, int, string>> changes = new List<Tuple<string, int, string>>();

        public CBFS(string runtimeLicense)
        {
            licenceKey = runtimeLicense;
        }

        public int StorageCharacteristics { get; set; }
        public string FileSystemName { get; set; }
        public CBFSFileCaches FileCache { get; set; }
        public bool FireAllOpenCloseEvents { get; set; }
        public bool NonExistentFilesCacheEnabled { get; set; }
        public bool MetadataCacheEnabled { get; set; }
        public bool SerializeAccess { get; set; }
        public CBFSSerializeEvents SerializeEvents { get; set; }
        public bool ProcessRestrictionsEnabled { get; set; }
        public bool StoragePresent { get; private set; }
        public bool Active { get; private set; }

        public IEnumerable<string> MountingPoints { get { lock (gate) return mountingPoints.ToArray(); } }

        public event EventHandler<CBFSGetVolumeSizeEventArgs> OnGetVolumeSize;
        public event EventHandler<CBFSGetVolumeLabelEventArgs> OnGetVolumeLabel;
        public event EventHandler<CBFSSetVolumeLabelEventArgs> OnSetVolumeLabel;
        public event EventHandler<CBFSGetVolumeIdEventArgs> OnGetVolumeId;
        public event EventHandler<CBFSCreateFileEventArgs> OnCreateFile;
        public event EventHandler<CBFSOpenFileEventArgs> OnOpenFile;
        public event EventHandler<CBFSCloseFileEventArgs> OnCloseFile;
        public event EventHandler<CBFSGetFileInfoEventArgs> OnGetFileInfo;
        public event EventHandler<CBFSEnumerateDirectoryEventArgs> OnEnumerateDirectory;
        public event EventHandler<CBFSCloseDirectoryEnumerationEventArgs> OnCloseDirectoryEnumeration;
        public event EventHandler<CBFSSetAllocationSizeEventArgs> OnSetAllocationSize;
        public event EventHandler<CBFSSetFileSizeEventArgs> OnSetFileSize;
        public event EventHandler<CBFSSetFileAttributesEventArgs> OnSetFileAttributes;
        public event EventHandler<CBFSCanFileBeDeletedEventArgs> OnCanFileBeDeleted;
        public event EventHandler<CBFSDeleteFileEventArgs> OnDeleteFile;
        public event EventHandler<CBFSRenameOrMoveFileEventArgs> OnRenameOrMoveFile;
        public event EventHandler<CBFSReadFileEventArgs> OnReadFile;
        public event EventHandler<CBFSWriteFileEventArgs> OnWriteFile;
        public event EventHandler<CBFSIsDirectoryEmptyEventArgs> OnIsDirectoryEmpty;

        #region Driver and storage

        /// <summary>"name=value" sets a value; either form returns the value now held ("" when none).</summary>
        public string Config(string configurationString)
        {
            string[] pair = configurationString.Split(new[] { '=' }, 2);
            lock (gate)
            {
                if (pair.Length == 2) config[pair[0].Trim()] = pair[1].Trim();
                string value;
                return config.TryGetValue(pair[0].Trim(), out value) ? value : string.Empty;
            }
        }

        /// <summary>An empty name or a process id of 0 or less matches any process.</summary>
        public void AddGrantedProcess(string processName, int processId, bool childProcesses, int desiredAccess)
        {
            lock (gate) granted.Add(Tuple.Create(processName, processId, childProcesses, desiredAccess));
        }

        public void AddDeniedProcess(string processName, int processId, bool childProcesses, int desiredAccess)
        {
            lock (gate) denied.Add(Tuple.Create(processName, processId, childProcesses, desiredAccess));
        }

        public int Install(string cabFileName, string productGuid, string pathToInstall, int modulesToInstall, int flags)
        {
            CheckKey();
            lock (gate)
            {
                int modules;
                installed.TryGetValue(productGuid ?? "", out modules);
                installed[productGuid ?? ""] = modules | modulesToInstall;
            }
            return 0; // no reboot needed
        }

        public int Uninstall(string cabFileName, string productGuid, string installedPath, int flags)
        {
            CheckKey();
            lock (gate) installed.Remove(productGuid ?? "");
            return 0;
        }

        public int GetDriverStatus(string productGuid, int module) => IsInstalled(productGuid, module) ? DriverRunning : 0;

        /// <summary>The version of this stand-in's assembly, four 16-bit parts highest first; 0 when not installed.</summary>
        public long GetModuleVersion(string productGuid, int module)
        {
            if (!IsInstalled(productGuid, module)) return 0;
            Version v = typeof(CBFS).Assembly.GetName().Version;
            return ((long)v.Major << 48) | ((long)(v.Minor & 65535) << 32) | ((long)(v.Build & 65535) << 16) | (long)(v.Revision & 65535);
        }

        public void Initialize(string productGuid)
        {
            CheckKey();
            lock (gate)
            {
                if (!installed.ContainsKey(productGuid ?? "")) throw Fail(1060, "The driver is not installed");
                initialized = true;
            }
        }

        public void CreateStorage()
        {
            lock (gate)
            {
                if (!initialized) throw Fail(21, "Initialize was not called");
                if (StoragePresent) throw Fail(183, "The storage is already created");
                StoragePresent = true;
                live.Add(this);
            }
        }

        public void MountMedia(int timeout)
        {
            lock (gate)
            {
                if (!StoragePresent) throw Fail(21, "The storage is not created");
                if (Active) throw Fail(183, "The media is already mounted");
                Active = true;
            }
        }

        /// <summary>Refused when any live storage holds a mounting point with the same drive name or network share.</summary>
        public void AddMountingPoint(string mountingPoint, int flags, long authenticationId)
        {
            lock (gate)
            {
                if (!StoragePresent) throw Fail(21, "The storage is not created");
                if (live.SelectMany(d => d.mountingPoints).Any(p => Clash(p, mountingPoint))) throw Fail(85, "The mounting point is in use: " + mountingPoint);
                mountingPoints.Add(mountingPoint);
            }
        }

        public void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId)
        {
            lock (gate)
            {
                if (!StoragePresent) throw Fail(21, "The storage is not created");
                if (index < 0 || index >= mountingPoints.Count) throw Fail(87, "Invalid index of mounting point: " + index);
                mountingPoints.RemoveAt(index);
            }
        }

        /// <summary>Refused while files are open unless forced; forcing closes them as the system would.</summary>
        public void UnmountMedia(bool forceUnmount)
        {
            Node[] open;
            lock (gate)
            {
                if (!Active) throw Fail(21, "The storage is not active");
                if (nodes.Count > 0 && !forceUnmount) throw Fail(170, "Files are open on the storage");
                open = nodes.ToArray();
            }
            foreach (Node node in open)
            {
                try { CloseNode(node, true); } catch (ECBFSError) { }
            }
            lock (gate)
            {
                Active = false;
                mountingPoints.Clear();
            }
        }

        public void DeleteStorage(bool forceUnmount)
        {
            lock (gate)
            {
                if (!StoragePresent) throw Fail(21, "The storage is not created");
                if (Active && !forceUnmount) throw Fail(170, "The storage is active");
            }
            if (Active) UnmountMedia(true);
            lock (gate)
            {
                StoragePresent = false;
                live.Remove(this);
            }
        }

        /// <summary>Events run on the thread of the caller playing the system, so that caller is the originator.</summary>
        public string GetOriginatorProcessName() => Process.GetCurrentProcess().ProcessName;

        public int GetOriginatorProcessId() => Process.GetCurrentProcess().Id;

        public int GetOriginatorThreadId() => Thread.CurrentThread.ManagedThreadId;

        /// <summary>Recorded for watchers (see DirectoryChanges) while the media is mounted.</summary>
        public bool NotifyDirectoryChange(string fileName, int action, string newFileName, bool wait)
        {
            lock (gate)
            {
                if (!Active) return false;
                changes.Add(Tuple.Create(fileName, action, newFileName));
                return true;
            }
        }

        #endregion

        #region Operating system side

        /// <summary>An open file or folder on the drive, as the system holds it between open and close.</summary>
        public sealed class FileHandle
        {
            internal Node Node;
            internal int Access;
            internal bool Closed;
            public string FileName { get { return Node.Name; } }
            public IntPtr FileContext { get { return Node.Context; } }
            public bool IsDirectory { get { return Node.IsDirectory; } }
            public long Size { get { return Node.Size; } }
        }

        internal sealed class Node
        {
            public string Name;
            public IntPtr Context;
            public bool IsDirectory;
            public long Size;
            public int Count;
        }

        /// <summary>The mounted drive holding this mounting point (the whole string, or its part before ';'), or null.</summary>
        public static CBFS Find(string mountingPoint)
        {
            lock (gate) return live.FirstOrDefault(d => d.Active && d.mountingPoints.Any(p => string.Equals(p, mountingPoint, StringComparison.OrdinalIgnoreCase) || string.Equals(p.Split(';')[0], mountingPoint, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The NotifyDirectoryChange calls so far: file name, action, new file name.</summary>
        public IList<Tuple<string, int, string>> DirectoryChanges { get { lock (gate) return changes.ToArray(); } }

        public CBFSGetVolumeSizeEventArgs GetVolumeSize()
        {
            EnsureActive();
            return Raise(OnGetVolumeSize, new CBFSGetVolumeSizeEventArgs());
        }

        public string GetVolumeLabel()
        {
            EnsureActive();
            return Raise(OnGetVolumeLabel, new CBFSGetVolumeLabelEventArgs()).Buffer;
        }

        public void SetVolumeLabel(string label)
        {
            EnsureActive();
            if (ReadOnly) throw Fail(19, "The drive is read-only");
            Raise(OnSetVolumeLabel, new CBFSSetVolumeLabelEventArgs { VolumeLabel = label });
        }

        public int GetVolumeId()
        {
            EnsureActive();
            return Raise(OnGetVolumeId, new CBFSGetVolumeIdEventArgs()).VolumeId;
        }

        /// <summary>Stat: the handler's answer; ECBFSError 2 when the file does not exist.</summary>
        public CBFSGetFileInfoEventArgs GetFileInfo(string fileName)
        {
            EnsureActive();
            CBFSGetFileInfoEventArgs info = Stat(ToVolumePath(fileName));
            if (!info.FileExists) throw Fail(2, "The file does not exist: " + info.FileName);
            return info;
        }

        /// <summary>
        /// CreateFile as Windows runs it: stat, then open (existing) or create (new), then for Create or
        /// Truncate of an existing file a set-size to 0. With FireAllOpenCloseEvents off, a file already
        /// open shares its context and raises no second open. directory: create a folder, or require one.
        /// </summary>
        public FileHandle OpenFile(string fileName, FileMode mode, FileAccess access = FileAccess.Read, FileShare share = FileShare.Read, bool directory = false)
        {
            int mask = ((access & FileAccess.Read) != 0 ? ReadAccess : 0) | ((access & FileAccess.Write) != 0 ? WriteAccess : 0);
            return Open(ToVolumePath(fileName), mode, mask, share, directory);
        }

        /// <summary>Reads up to count bytes at position, never past the file size; returns the bytes the handler read.</summary>
        public int ReadFile(FileHandle handle, long position, byte[] buffer, int offset, int count)
        {
            Node node = Use(handle, 1);
            long wanted = Math.Max(0, Math.Min(count, node.Size - position));
            if (wanted == 0) return 0;
            IntPtr memory = Marshal.AllocHGlobal(new IntPtr(wanted));
            try
            {
                var args = Raise(OnReadFile, new CBFSReadFileEventArgs { FileName = node.Name, FileContext = node.Context, Position = position, Buffer = memory, BytesToRead = wanted });
                Check(args.ResultCode);
                int read = (int)Math.Max(0, Math.Min(args.BytesRead, wanted));
                Marshal.Copy(memory, buffer, offset, read);
                return read;
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        /// <summary>Writes count bytes at position; returns the bytes the handler wrote.</summary>
        public int WriteFile(FileHandle handle, long position, byte[] buffer, int offset, int count)
        {
            Node node = Use(handle, 2);
            if (count == 0) return 0;
            IntPtr memory = Marshal.AllocHGlobal(count);
            try
            {
                Marshal.Copy(buffer, offset, memory, count);
                var args = Raise(OnWriteFile, new CBFSWriteFileEventArgs { FileContext = node.Context, Position = position, Buffer = memory, BytesToWrite = count });
                lock (gate) node.Size = Math.Max(node.Size, position + args.BytesWritten);
                return (int)args.BytesWritten;
            }
            finally
            {
                Marshal.FreeHGlobal(memory);
            }
        }

        public void SetFileSize(FileHandle handle, long size)
        {
            Node node = Use(handle, 2);
            Raise(OnSetFileSize, new CBFSSetFileSizeEventArgs { FileName = node.Name, Size = size, FileContext = node.Context });
            lock (gate) node.Size = size;
        }

        public void SetAllocationSize(FileHandle handle, long size)
        {
            Use(handle, 2);
            Raise(OnSetAllocationSize, new CBFSSetAllocationSizeEventArgs());
        }

        public void SetFileAttributes(FileHandle handle, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime, long attributes)
        {
            Node node = Use(handle, 2);
            Raise(OnSetFileAttributes, new CBFSSetFileAttributesEventArgs { FileName = node.Name, CreationTime = creationTime, LastAccessTime = lastAccessTime, LastWriteTime = lastWriteTime, Attributes = attributes, FileContext = node.Context });
        }

        /// <summary>Closes the handle; the last close of the file raises OnCloseFile (every close with FireAllOpenCloseEvents, whose handles share nothing).</summary>
        public void CloseFile(FileHandle handle)
        {
            lock (gate)
            {
                if (handle.Closed) throw Fail(6, "The handle is closed");
                handle.Closed = true;
                if (handle.Node.Count == 0) return; // closed by a forced unmount
            }
            CloseNode(handle.Node, false);
        }

        /// <summary>A folder listing: open the folder, enumerate until no more is found, close the listing, close the folder.</summary>
        public List<CBFSEnumerateDirectoryEventArgs> EnumerateDirectory(string directoryName, string mask = "*")
        {
            FileHandle folder = Open(ToVolumePath(directoryName), FileMode.Open, ReadAccess, FileShare.ReadWrite, true);
            var found = new List<CBFSEnumerateDirectoryEventArgs>();
            IntPtr context = IntPtr.Zero;
            try
            {
                try
                {
                    while (true)
                    {
                        var args = Raise(OnEnumerateDirectory, new CBFSEnumerateDirectoryEventArgs { DirectoryName = folder.FileName, Mask = mask, EnumerationContext = context });
                        context = args.EnumerationContext;
                        if (!args.FileFound) break;
                        found.Add(args);
                    }
                }
                finally
                {
                    Raise(OnCloseDirectoryEnumeration, new CBFSCloseDirectoryEnumerationEventArgs { DirectoryName = folder.FileName, EnumerationContext = context });
                }
            }
            finally
            {
                CloseFile(folder);
            }
            return found;
        }

        public bool IsDirectoryEmpty(string directoryName)
        {
            EnsureActive();
            return Raise(OnIsDirectoryEmpty, new CBFSIsDirectoryEmptyEventArgs { DirectoryName = ToVolumePath(directoryName) }).IsEmpty;
        }

        /// <summary>Open for delete, [a folder must be empty (145)], can-be-deleted (else 5), delete, close.</summary>
        public void DeleteFile(string fileName)
        {
            FileHandle handle = OpenForChange(fileName);
            try
            {
                if (handle.IsDirectory && !IsDirectoryEmpty(handle.FileName)) throw Fail(145, "The folder is not empty: " + handle.FileName);
                if (!Raise(OnCanFileBeDeleted, new CBFSCanFileBeDeletedEventArgs { FileName = handle.FileName }).CanBeDeleted) throw Fail(5, "The file cannot be deleted: " + handle.FileName);
                Check(Raise(OnDeleteFile, new CBFSDeleteFileEventArgs { FileName = handle.FileName }).ResultCode);
            }
            finally
            {
                CloseFile(handle);
            }
        }

        /// <summary>Open for delete, refuse an existing target (183), rename or move, close under the new name.</summary>
        public void RenameOrMoveFile(string fileName, string newFileName)
        {
            newFileName = ToVolumePath(newFileName);
            FileHandle handle = OpenForChange(fileName);
            try
            {
                if (!string.Equals(handle.FileName, newFileName, StringComparison.OrdinalIgnoreCase) && Stat(newFileName).FileExists) throw Fail(183, "The target exists: " + newFileName);
                Check(Raise(OnRenameOrMoveFile, new CBFSRenameOrMoveFileEventArgs { FileName = handle.FileName, NewFileName = newFileName }).ResultCode);
                lock (gate) handle.Node.Name = newFileName;
            }
            finally
            {
                CloseFile(handle);
            }
        }

        /// <summary>Open, read in order until the end, close.</summary>
        public byte[] ReadAllBytes(string fileName)
        {
            FileHandle handle = OpenFile(fileName, FileMode.Open, FileAccess.Read);
            try
            {
                var data = new MemoryStream();
                var chunk = new byte[65536];
                int read;
                for (long position = 0; (read = ReadFile(handle, position, chunk, 0, chunk.Length)) > 0; position += read) data.Write(chunk, 0, read);
                return data.ToArray();
            }
            finally
            {
                CloseFile(handle);
            }
        }

        /// <summary>Create or overwrite, write in order, close.</summary>
        public void WriteAllBytes(string fileName, byte[] data)
        {
            FileHandle handle = OpenFile(fileName, FileMode.Create, FileAccess.Write);
            try
            {
                for (int position = 0; position < data.Length;)
                {
                    int written = WriteFile(handle, position, data, position, Math.Min(65536, data.Length - position));
                    if (written <= 0) throw Fail(29, "The write was short: " + handle.FileName);
                    position += written;
                }
            }
            finally
            {
                CloseFile(handle);
            }
        }

        #endregion

        #region Helpers

        bool ReadOnly { get { return (StorageCharacteristics & 2) != 0; } } // 18 when the service's drive is read-only

        static ECBFSError Fail(int code, string text) => new ECBFSError(text, (uint)code);

        static void Check(int resultCode)
        {
            if (resultCode != 0) throw Fail(resultCode, new Win32Exception(resultCode).Message);
        }

        /// <summary>Runs the handler; its ECBFSError passes through, any other failure becomes ECBFSError 1359.</summary>
        T Raise<T>(EventHandler<T> handler, T args) where T : EventArgs
        {
            if (handler == null) return args;
            try
            {
                handler(this, args);
            }
            catch (ECBFSError)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ECBFSError(ex.Message);
            }
            return args;
        }

        void CheckKey()
        {
            if (string.IsNullOrEmpty(licenceKey)) throw Fail(7055, "No licence key was given");
        }

        static bool IsInstalled(string productGuid, int module)
        {
            int modules;
            lock (gate) return installed.TryGetValue(productGuid ?? "", out modules) && (modules & module) != 0;
        }

        /// <summary>Same drive name (part before ';'), or same machine and share (parts 2 and 3 of "name;machine;share").</summary>
        static bool Clash(string a, string b)
        {
            string[] x = a.Split(';'), y = b.Split(';');
            return (x[0].Length > 0 && string.Equals(x[0], y[0], StringComparison.OrdinalIgnoreCase))
                || (x.Length > 2 && y.Length > 2 && string.Equals(x[1] + "\\" + x[2], y[1] + "\\" + y[2], StringComparison.OrdinalIgnoreCase));
        }

        static string ToVolumePath(string name)
        {
            string path = (name ?? "").Replace('/', '\\').TrimEnd('\\');
            return path.StartsWith("\\") ? path : "\\" + path;
        }

        void EnsureActive()
        {
            if (!Active) throw Fail(21, "The storage is not active");
        }

        CBFSGetFileInfoEventArgs Stat(string name)
        {
            // The system knows the root folder; it is not asked for.
            if (name == "\\") return new CBFSGetFileInfoEventArgs { FileName = name, FileExists = true, Attributes = (long)FileAttributes.Directory };
            return Raise(OnGetFileInfo, new CBFSGetFileInfoEventArgs { FileName = name });
        }

        bool Matches(Tuple<string, int, bool, int> rule, int access)
        {
            return (rule.Item4 & access) != 0
                && (string.IsNullOrEmpty(rule.Item1) || string.Equals(Path.GetFileNameWithoutExtension(rule.Item1), GetOriginatorProcessName(), StringComparison.OrdinalIgnoreCase))
                && (rule.Item2 <= 0 || rule.Item2 == GetOriginatorProcessId());
        }

        FileHandle OpenForChange(string fileName)
        {
            string name = ToVolumePath(fileName);
            if (name == "\\") throw Fail(5, "The root folder cannot be changed");
            return Open(name, FileMode.Open, DeleteAccess, FileShare.Delete, false);
        }

        FileHandle Open(string name, FileMode mode, int mask, FileShare share, bool directory)
        {
            EnsureActive();
            // Process rules: 1 = reading, 2 = changing.
            int access = ((mask & 1) != 0 ? 1 : 0) | ((mask & Modifying) != 0 ? 2 : 0);
            lock (gate)
            {
                if (ProcessRestrictionsEnabled && (denied.Any(r => Matches(r, access)) || !granted.Any(r => Matches(r, access)))) throw Fail(5, "Access is denied to this process");
            }

            CBFSGetFileInfoEventArgs info = Stat(name);
            bool isDirectory = info.FileExists && (info.Attributes & (long)FileAttributes.Directory) != 0;
            bool truncate = info.FileExists && !isDirectory && (mode == FileMode.Create || mode == FileMode.Truncate);
            if (info.FileExists && mode == FileMode.CreateNew) throw Fail(80, "The file exists: " + name);
            if (info.FileExists && directory && !isDirectory) throw Fail(267, "Not a folder: " + name);
            if (!info.FileExists && (mode == FileMode.Open || mode == FileMode.Truncate)) throw Fail(2, "The file does not exist: " + name);
            if (ReadOnly && ((access & 2) != 0 || !info.FileExists || truncate)) throw Fail(19, "The drive is read-only");

            Node node;
            bool first;
            lock (gate)
            {
                node = FireAllOpenCloseEvents ? null : nodes.FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
                first = node == null;
                if (first) nodes.Add(node = new Node { Name = name });
                node.Count++;
            }
            var handle = new FileHandle { Node = node, Access = mask };
            lock (node) // a second opener waits for the first open to finish
            {
                try
                {
                    if (first && info.FileExists)
                    {
                        node.Context = Raise(OnOpenFile, new CBFSOpenFileEventArgs { FileName = name, DesiredAccess = mask, ShareMode = (int)share }).FileContext;
                        node.IsDirectory = isDirectory;
                        node.Size = info.Size;
                    }
                    else if (first)
                    {
                        var args = Raise(OnCreateFile, new CBFSCreateFileEventArgs { FileName = name, DesiredAccess = mask, ShareMode = (int)share, Attributes = directory ? (long)FileAttributes.Directory : (long)FileAttributes.Normal });
                        Check(args.ResultCode);
                        node.Context = args.FileContext;
                        node.IsDirectory = directory;
                    }
                }
                catch
                {
                    lock (gate)
                    {
                        handle.Closed = true;
                        if (--node.Count == 0) nodes.Remove(node);
                    }
                    throw;
                }
            }
            if (truncate)
            {
                // An overwrite empties the file.
                Raise(OnSetFileSize, new CBFSSetFileSizeEventArgs { FileName = name, Size = 0, FileContext = node.Context });
                lock (gate) node.Size = 0;
            }
            return handle;
        }

        /// <summary>The live node of an open handle, checked for the access the call needs (1 read, 2 write).</summary>
        Node Use(FileHandle handle, int need)
        {
            EnsureActive();
            lock (gate)
            {
                if (handle.Closed || handle.Node.Count == 0) throw Fail(6, "The handle is closed");
            }
            if ((need == 1 ? handle.Access & 1 : handle.Access & 0x116) == 0) throw Fail(5, "The handle was not opened for this access");
            return handle.Node;
        }

        void CloseNode(Node node, bool all)
        {
            bool last;
            lock (gate)
            {
                node.Count = all ? 0 : node.Count - 1;
                last = node.Count == 0;
                if (last) nodes.Remove(node);
            }
            if (last) node.Context = Raise(OnCloseFile, new CBFSCloseFileEventArgs { FileName = node.Name, FileContext = node.Context }).FileContext;
        }

        #endregion
    }
}
