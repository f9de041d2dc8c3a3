using System.IO;
using System.Net;

/// <summary>
/// A PUT of one object whose body is the local file LocalPath, or empty when there is none; the
/// base of the requests that write an object (not an EventArgs, despite its name).
/// </summary>
internal abstract class ChangeEventArgs : FileTransferBase
{
    /// <summary>
    /// The local file sent as the body; null sends an empty object.
    /// </summary>
    public string LocalPath;

    /// <summary>
    /// Describe gives the short form (the local file only).
    /// </summary>
    public bool ShortDescription;

    public bool IsDone;

    private Stream source;

    protected ChangeEventArgs(ClientCredentials credentials, StorageOptions options, string bucket, string key) : base(credentials, options, bucket, key)
    {
    }

    protected override string Method
    {
        get
        {
            return "PUT";
        }
    }

    public override void Execute()
    {
        ExecuteForText();
    }

    /// <summary>
    /// Opens the body and takes its length as the content length.
    /// </summary>
    protected void OpenSource()
    {
        source = (LocalPath == null) ? (Stream)new MemoryStream() : PathUtils.CreateReadStream(LocalPath);
        ContentLength = source.Length;
    }

    protected void SetOffset(long offset)
    {
        source.Seek(offset, SeekOrigin.Begin);
    }

    /// <summary>
    /// Sends the body from the source's position to its end and returns the response text.
    /// </summary>
    protected string ExecuteForText()
    {
        try
        {
            HttpWebRequest request = CreateRequest(Method, null);
            _totalBytesToTransfer = ContentLength - source.Position;
            request.ContentLength = _totalBytesToTransfer;
            using (Stream body = request.GetRequestStream())
            {
                CopyStream(source, body, true);
            }
            using (HttpWebResponse response = GetResponse(request))
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
        finally
        {
            source.Dispose();
        }
    }
}
