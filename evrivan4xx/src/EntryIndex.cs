using System.IO;

/// <summary>
/// The drive's view of its bucket: every file operation of a mounted drive that needs the server
/// goes through here. Each request is built with the account (credentials), the upload options and
/// the bucket.
/// </summary>
internal abstract class EntryIndex
{
    protected readonly ClientCredentials credentials;

    protected readonly StorageOptions options;

    protected readonly string bucket;

    protected EntryIndex(ClientCredentials credentials, StorageOptions options, string bucket)
    {
        this.credentials = credentials;
        this.options = options;
        this.bucket = bucket;
    }

    /// <summary>
    /// accountPath names the drive's account (the drive XML's drivePath).
    /// </summary>
    public static EntryIndex Create(string accountPath, StorageOptions options, string bucket)
    {
        return new FileSystemProvider(LoadCredentials(accountPath), options, bucket);
    }

    /// <summary>
    /// The account is a ServerProfile kept as XML in a file of the settings folder named by the
    /// account, the folder the drives container is in. An accountPath that is a full path names the
    /// file itself.
    /// </summary>
    public static ClientCredentials LoadCredentials(string accountPath)
    {
        return ClientCredentials.FromProfile(ServerProfile.FromXml(File.ReadAllText(Path.Combine(AppConfig.Current.SettingsFolder, accountPath))));
    }

    public abstract FileEntry ResolveEntry(string path);

    public abstract int CreateEmptyFile(string path);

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
