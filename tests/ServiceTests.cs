using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using callback.CBFSConnect;
using Xunit;
using static ServiceHost;

/// <summary>
/// What the service does, each through the real code: the service started
/// and stopped as mono-service does it, the operating system played through the driver stand-in
/// (stubs/CBFS.cs), S3 on moto_server. Where a hidden string decides a result (HTTP methods and
/// header names behind StringTable), the test stops at the outcome the program really gives.
/// </summary>
[Collection("service")]
public class ServiceTests
{
    readonly ServiceHost host;

    public ServiceTests(ServiceHost host)
    {
        this.host = host;
    }

    // Start mounts every drive of the container (log started, data folders made); stop unmounts them all.
    [Fact]
    public void StartMountsEveryDriveAndStopUnmountsThem()
    {
        foreach (var drive in Drives)
        {
            Mounted(drive.Key);
            Assert.True(Directory.Exists(Path.Combine(host.Settings, "Data", drive.Value)));
        }
        Assert.True(Eventually(() => host.Log.Contains("Log started")));

        host.Stop();
        Assert.All(Drives.Keys, letter => Assert.Null(CBFS.Find(letter)));
        host.Start();
        Assert.All(Drives.Keys, letter => Mounted(letter));
    }

    // The built exe under mono-service mounts the README's drive, and SIGTERM stops it.
    [Fact]
    public void MonoServiceStartsAndStopsTheExe()
    {
        string root = Path.Combine(Path.GetTempPath(), "evrivan-ms-" + Guid.NewGuid().ToString("N"));
        string settings = Path.Combine(root, "EvriVan"), lockFile = Path.Combine(root, "lock");
        WriteSettings(settings, host.S3, Drive("5b000001", "S:", host.Bucket, 60, false));
        // CodeBase: the built exe beside its libraries (Location may be a shadow copy).
        var start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + lockFile + " -d:/ -n:EvriVanService " + new Uri(Program.CodeBase).LocalPath) { UseShellExecute = false };
        start.EnvironmentVariables["ProgramData"] = root;
        using (var service = Process.Start(start))
        {
            try
            {
                // The cache flush is the last step of a mount; the log is written once a second.
                Assert.True(Eventually(() => Logs(settings).Contains("fileMetadataCache.purge")), "no mount in the log: " + Logs(settings));
                Assert.True(File.Exists(lockFile));
                Assert.Equal(0, Process.Start("kill", "-TERM " + service.Id).ExitCodeWait());
                Assert.True(service.WaitForExit(10000), "the service did not stop on SIGTERM");
                Assert.False(File.Exists(lockFile));
                Assert.True(Directory.Exists(Path.Combine(settings, "Data", "5b000001")));
            }
            finally
            {
                if (!service.HasExited) service.Kill();
                Directory.Delete(root, true);
            }
        }
    }

    // A start with the driver missing installs it through ServiceManager, then mounts.
    [Fact]
    public void MissingDriverIsInstalledAtStart()
    {
        host.Stop();
        var args = new object[] { false, null };
        Assert.True((bool)Call("ServiceManager", "TryUninstallDriver", args));
        Assert.Equal(0, new CBFS("probe").GetDriverStatus(DriverId, 2));

        host.Start();
        Assert.NotEqual(0, new CBFS("probe").GetDriverStatus(DriverId, 2));
        Mounted("S:");
    }

    // Volume size, label and id; a relabel is served and saved in the drives container.
    [Fact]
    public void VolumeInformationAndRelabel()
    {
        var drive = Mounted("S:");
        Assert.Equal(1L << 40, drive.GetVolumeSize().TotalSectors);
        Assert.Equal(0x5a000001, drive.GetVolumeId());
        Assert.Equal("label5a000001", drive.GetVolumeLabel());

        drive.SetVolumeLabel("renamed");
        Assert.Equal("renamed", drive.GetVolumeLabel());
        string saved = File.ReadAllText(Path.Combine(host.Settings, "_10078"));
        Assert.Contains("<driveLabel>renamed</driveLabel>", saved);
        // The account's name holds an "&", which the saved container escapes.
        new System.Xml.XmlDocument().LoadXml(saved);
    }

    // File info and the folder rules of ResolveEntry: a key is a file, a marker or a key below makes a
    // folder, a junk name and an absent key are missing.
    [Fact]
    public void FileAndFolderInfo()
    {
        host.Put("info/a.txt", "hello");
        host.Put("info/marked/", "");
        host.Put("info/desktop.ini", "x");
        var drive = Mounted("S:");

        var file = drive.GetFileInfo("\\info\\a.txt");
        Assert.Equal(5, file.Size);
        Assert.Equal((long)FileAttributes.Normal, file.Attributes);
        Assert.Equal((long)FileAttributes.Directory, drive.GetFileInfo("\\info").Attributes);
        Assert.Equal((long)FileAttributes.Directory, drive.GetFileInfo("\\info\\marked").Attributes);
        Assert.Equal(2, ErrorOf(() => drive.GetFileInfo("\\info\\desktop.ini")));
        Assert.Equal(2, ErrorOf(() => drive.GetFileInfo("\\info\\absent.txt")));
    }

    // A listing gives the folder's files and subfolders (then closes); is-folder-empty.
    [Fact]
    public void ListFolderAndEmptiness()
    {
        host.Put("list/a.txt", "abc");
        host.Put("list/sub/b.txt", "b");
        host.Put("empty/", "");
        var drive = Mounted("S:");

        var listed = drive.EnumerateDirectory("\\list").ToDictionary(e => e.FileName);
        Assert.Equal(new[] { "a.txt", "sub" }, listed.Keys.OrderBy(n => n));
        Assert.Equal(3, listed["a.txt"].Size);
        Assert.Equal((long)FileAttributes.Directory, listed["sub"].Attributes);
        Assert.False(drive.IsDirectoryEmpty("\\list"));
        Assert.True(drive.IsDirectoryEmpty("\\empty"));

        // A failed listing shows its S3 error code as the folder's only name.
        Assert.Equal("NoSuchBucket", Mounted("F:").EnumerateDirectory("\\").Single().FileName);
    }

    // Both reads of a remote file stop where hidden strings decide: the ranged read at its Range
    // header (set through a method named by one) returns no data; the whole-file download for the
    // memory cache sends its GET, whose hidden method the server refuses, and the read fails.
    [Fact]
    public void ReadStopsAtTheRefusedDownload()
    {
        host.Put("read/r.txt", "content");
        Assert.Empty(Mounted("S:").ReadAllBytes("\\read\\r.txt"));
        Assert.Equal(31, ErrorOf(() => Mounted("M:").ReadAllBytes("\\read\\r.txt")));
        Assert.True(Eventually(() => host.Log.Contains("ChunkDownloader " + host.Bucket + "/read/r.txt")));
        Assert.Contains("FullDownload " + host.Bucket + "/read/r.txt: The remote server returned an error: (405)", host.Log);

        // A read that runs past the remote end (the drive still holds the longer size) goes to the
        // remote copy as well.
        host.Put("read/shrunk.txt", "0123456789");
        Assert.Equal(10, Mounted("M:").GetFileInfo("\\read\\shrunk.txt").Size);
        host.Put("read/shrunk.txt", "01234");
        Assert.Equal(31, ErrorOf(() => Mounted("M:").ReadAllBytes("\\read\\shrunk.txt")));
    }

    // A written file is uploaded on close through the upload queue, and its entry takes the size.
    [Fact]
    public void WrittenFileIsUploadedOnClose()
    {
        var drive = Mounted("S:");
        drive.WriteAllBytes("\\up\\w.txt", Encoding.UTF8.GetBytes("written"));
        Assert.True(Eventually(() => host.Get("up/w.txt") == "written"));
        // The finished upload gives its size to the cached entry.
        Assert.True(Eventually(() => drive.GetFileInfo("\\up\\w.txt").Size == 7));

        // Writes of one handle on several threads at once each land at their own offset.
        var data = new byte[512 * 1024];
        new Random(7).NextBytes(data);
        var handle = drive.OpenFile("\\up\\parallel.bin", FileMode.Create, FileAccess.Write);
        System.Threading.Tasks.Parallel.For(0, 512, i => drive.WriteFile(handle, i * 1024, data, i * 1024, 1024));
        drive.CloseFile(handle);
        Assert.True(Eventually(() => host.Http("GET", "up/parallel.bin").Item2.SequenceEqual(data)));
    }

    // A resize of a file whose upload still waits in the queue (behind a large one) keeps the
    // queued content.
    [Fact]
    public void ResizeOfAQueuedFileKeepsItsContent()
    {
        var drive = Mounted("S:");
        drive.WriteAllBytes("\\up\\large.bin", new byte[8 << 20]);
        drive.WriteAllBytes("\\up\\queued.txt", Encoding.UTF8.GetBytes("hello world"));
        var handle = drive.OpenFile("\\up\\queued.txt", FileMode.Open, FileAccess.ReadWrite);
        drive.SetFileSize(handle, 5);
        drive.CloseFile(handle);
        Assert.True(Eventually(() => host.Get("up/queued.txt") == "hello"));
    }

    // A failed upload drops the cached entry and notifies the folder's watchers (2: removed).
    [Fact]
    public void FailedUploadIsNoticed()
    {
        var drive = Mounted("F:");
        drive.WriteAllBytes("\\lost.txt", new byte[] { 1, 2, 3 });
        Assert.True(Eventually(() => drive.DirectoryChanges.Any(c => c.Item1 == "\\lost.txt" && c.Item2 == 2)));
        Assert.Equal(2, ErrorOf(() => drive.GetFileInfo("\\lost.txt")));
    }

    // A new folder is a marker object in the bucket.
    [Fact]
    public void CreateFolderPutsItsMarker()
    {
        var drive = Mounted("S:");
        drive.CloseFile(drive.OpenFile("\\made", FileMode.CreateNew, FileAccess.Read, FileShare.Read, true));
        Assert.Equal("", host.Get("made/"));
        Assert.Equal((long)FileAttributes.Directory, drive.GetFileInfo("\\made").Attributes);
    }

    // The DELETE's method is a hidden string that the server refuses, so the driver reports 31
    // (for a file and for a folder) and the objects stay.
    [Fact]
    public void DeleteReportsTheRefusedRequest()
    {
        host.Put("del/d.txt", "d");
        host.Put("deldir/", "");
        var drive = Mounted("S:");
        Assert.Equal(31, ErrorOf(() => drive.DeleteFile("\\del\\d.txt")));
        Assert.Equal(31, ErrorOf(() => drive.DeleteFile("\\deldir")));
        Assert.Equal("d", host.Get("del/d.txt"));
        Assert.True(Eventually(() => host.Log.Contains("Listing " + host.Bucket + "/del/d.txt: The remote server returned an error: (405)")));
    }

    // A rename moves the object; a folder rename moves its marker and everything below it.
    [Fact]
    public void RenameMovesFilesAndFolders()
    {
        host.Put("ren/a.txt", "A");
        host.Put("rdir/", "");
        host.Put("rdir/x.txt", "X");
        var drive = Mounted("S:");

        drive.RenameOrMoveFile("\\ren\\a.txt", "\\ren\\b.txt");
        Assert.Equal("A", host.Get("ren/b.txt"));
        Assert.Null(host.Get("ren/a.txt"));

        drive.RenameOrMoveFile("\\rdir", "\\rdir2");
        Assert.Equal("X", host.Get("rdir2/x.txt"));
        Assert.Equal("", host.Get("rdir2/"));
        Assert.Null(host.Get("rdir/x.txt"));
    }

    // A cached entry (here a miss) is served until it expires, then the server's answer is
    // served and kept.
    [Fact]
    public void MetadataCacheExpires()
    {
        var drive = Mounted("E:");
        Assert.Equal(2, ErrorOf(() => drive.GetFileInfo("\\late.txt")));
        host.Put("late.txt", "late");
        Assert.Equal(2, ErrorOf(() => drive.GetFileInfo("\\late.txt")));

        System.Threading.Thread.Sleep(1500);
        Assert.Equal(4, drive.GetFileInfo("\\late.txt").Size);
        Assert.Equal(4, drive.GetFileInfo("\\late.txt").Size);
    }

    // A mount purges stale temp files of the drive's data folder and starts with empty caches.
    [Fact]
    public void MountPurgesTempFilesAndFlushesCaches()
    {
        string stale = Path.Combine(host.Settings, "Data", "5a000001", "stale-temp");
        File.WriteAllText(stale, "x");
        Assert.Equal(2, ErrorOf(() => Mounted("S:").GetFileInfo("\\fresh.txt")));
        host.Put("fresh.txt", "fresh");

        host.Restart();
        Assert.False(File.Exists(stale));
        Assert.Equal(5, Mounted("S:").GetFileInfo("\\fresh.txt").Size);
    }

    // A crash report is written once to the crash files and to the log.
    [Fact]
    public void CrashReportGoesToCrashFileAndLog()
    {
        var writer = Program.GetType("FileLogWriter").GetProperty("Instance").GetValue(null);
        var crash = new InvalidOperationException("crash-" + Guid.NewGuid().ToString("N"));
        Call(writer, "ReportException", crash);
        Call(writer, "ReportException", crash);

        var files = Directory.GetFiles(Path.Combine(host.Settings, "Logs", "_29650")).Where(f => File.ReadAllText(f).Contains(crash.Message));
        Assert.Single(files);
        Assert.True(Eventually(() => host.Log.Contains("Error " + "_29843")) && host.Log.Contains(crash.Message));
    }

    // In a tampered state the start mounts nothing.
    [Fact]
    public void TamperedStateRefusesTheMount()
    {
        var guard = Program.GetType("IntegrityGuard");
        host.Stop();
        try
        {
            Call(guard, "a");
            host.Start();
            Assert.All(Drives.Keys, letter => Assert.Null(CBFS.Find(letter)));
            Assert.True(Eventually(() => host.Log.Contains("Warning _8611")));
        }
        finally
        {
            guard.GetField("tampered", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            host.Restart();
        }
        Mounted("S:");
    }
}

static class ProcessExtensions
{
    public static int ExitCodeWait(this Process p)
    {
        using (p)
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }
}
