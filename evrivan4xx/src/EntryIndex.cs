using System.IO;

/// <summary>
/// The drive's view of its bucket: every file operation of a mounted drive that needs the server
/// goes through here. ace, acf and acg are the account, the upload options and the bucket each
/// request is built with.
/// </summary>
internal abstract class EntryIndex
{
    protected readonly ClientCredentials ace;

    protected readonly StorageOptions acf;

    protected readonly string acg;

    protected EntryIndex(ClientCredentials credentials, StorageOptions options, string location)
    {
        ace = credentials;
        acf = options;
        acg = location;
    }

    /// <summary>
    /// rootPath names the drive's account (the drive XML's drivePath); drivePrefix is the bucket.
    /// </summary>
    public static EntryIndex Create(string rootPath, StorageOptions options, string drivePrefix)
    {
        return new FileSystemProvider(LoadCredentials(rootPath), options, drivePrefix);
    }

    /// <summary>
    /// The account is a ServerProfile kept as XML in a file of the settings folder named by the
    /// account, the folder the drives container is in. A rootPath that is a full path names the
    /// file itself.
    /// </summary>
    public static ClientCredentials LoadCredentials(string rootPath)
    {
        return ClientCredentials.FromProfile(ServerProfile.FromXml(File.ReadAllText(Path.Combine(AppConfig.Current.SettingsFolder, rootPath))));
    }

    public abstract FileEntry ResolveEntry(string path);

    public abstract int ValidateName(string path);

    public abstract int Download(string path, long size, string localPath);

    public abstract int DeleteFile(string path);

    public abstract int RenameEntry(string source, string target);

    public abstract bool TransferData(string path, long offset, byte[] buffer, int count, ref int bytesRead, ref ResponseSession session);

    public abstract ItemCache ListDirectory(string path);

    public abstract int CreateDirectory(string path);

    public abstract int DeleteDirectory(string path);

    public abstract bool RenameDirectory(string source, string target);

    public abstract bool IsEmpty(string path);
}
