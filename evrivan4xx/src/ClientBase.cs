using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

/// <summary>
/// One S3 request: the account, the bucket and key it is about, its headers and query values.
/// Execute runs it; CreateRequest builds the signed HttpWebRequest, path-style or virtual-host,
/// over http or https as the credentials say; GetResponse sends it and keeps the S3 error code of
/// a failed request in ErrorCode.
/// </summary>
internal abstract class ClientBase
{
    public ClientCredentials Credentials;

    public StorageOptions Options;

    public string Bucket;

    public string Key;

    public bool IsCancelled;

    public long ContentLength;

    /// <summary>
    /// The S3 error code of the last failed request ("AccessDenied", "NoSuchKey", ...), or null.
    /// </summary>
    public string ErrorCode;

    protected long _totalBytesTransferred;

    protected long _totalBytesToTransfer;

    protected long _totalKbAvgSpeed;

    private readonly SortedDictionary<string, string> headers = new SortedDictionary<string, string>(StringComparer.Ordinal);

    private readonly SortedDictionary<string, string> query = new SortedDictionary<string, string>(StringComparer.Ordinal);

    protected ClientBase(ClientCredentials credentials, StorageOptions options)
    {
        Credentials = credentials;
        Options = options;
    }

    protected virtual string Describe()
    {
        return GetType().Name + " " + Bucket + "/" + Key;
    }

    protected virtual string Method
    {
        get
        {
            return "GET";
        }
    }

    public abstract void Execute();

    public virtual void Pause()
    {
        IsCancelled = true;
    }

    public virtual void Stop()
    {
        IsCancelled = true;
    }

    /// <summary>
    /// Clears the error of an earlier run; headers and query values already added stay.
    /// </summary>
    protected void Prepare()
    {
        ErrorCode = null;
    }

    protected void AddHeader(string name, string value)
    {
        headers[name] = value;
    }

    protected void AddQueryValue(string name, string value)
    {
        query[name] = Uri.EscapeDataString(value);
    }

    protected void ResetHeaders()
    {
        headers.Clear();
    }

    protected void LogDebug(string m)
    {
        AppLogger.LogDebug(m);
    }

    /// <summary>
    /// Each segment of the key is escaped on its own, so "/" stays the separator.
    /// </summary>
    protected static string EscapeKey(string key)
    {
        string[] segments = (key ?? string.Empty).Split('/');
        for (int index = 0; index < segments.Length; index++)
        {
            segments[index] = Uri.EscapeDataString(segments[index]);
        }
        return string.Join("/", segments);
    }

    /// <summary>
    /// Builds the request for Bucket and Key, with resource (if any) appended to the path. An IP
    /// endpoint, or a bucket that is no DNS label, is addressed path-style.
    /// </summary>
    protected virtual HttpWebRequest CreateRequest(string method, string resource)
    {
        StringBuilder url = new StringBuilder(Credentials.UseSsl ? "https://" : "http://");
        if (Credentials.PathStyle || !HostNameRules.IsValidLabel(Bucket))
        {
            url.Append(Credentials.Host).Append("/").Append(Bucket).Append("/");
        }
        else
        {
            url.Append(Bucket).Append(".").Append(Credentials.Host).Append("/");
        }
        url.Append(EscapeKey(Key)).Append(resource);
        if (query.Count > 0)
        {
            url.Append("?");
            foreach (KeyValuePair<string, string> value in query)
            {
                url.Append(value.Key).Append("=").Append(value.Value).Append("&");
            }
            url.Length--;
        }
        Uri uri = new Uri(url.ToString());
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        request.Method = method;
        DateTime date = DateTime.UtcNow;
        SortedDictionary<string, string> signed = new SortedDictionary<string, string>(headers, StringComparer.Ordinal);
        signed["x-amz-date"] = date.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        signed["x-amz-content-sha256"] = "UNSIGNED-PAYLOAD";
        foreach (KeyValuePair<string, string> header in signed)
        {
            request.Headers[header.Key] = header.Value;
        }
        signed["host"] = uri.Authority;
        request.Headers["Authorization"] = SigV4Signer.CreateAuthorizationHeader(Credentials, Credentials.Region, "s3", method, uri, query, date, signed, "UNSIGNED-PAYLOAD");
        return request;
    }

    /// <summary>
    /// Sends the request. A failure answered by the server keeps its S3 error code in ErrorCode, is
    /// logged and thrown on.
    /// </summary>
    protected HttpWebResponse GetResponse(HttpWebRequest request)
    {
        try
        {
            return (HttpWebResponse)request.GetResponse();
        }
        catch (WebException e)
        {
            if (e.Response != null)
            {
                using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                {
                    ErrorCode = ReadErrorCode(reader.ReadToEnd());
                }
                e.Response.Close();
            }
            LogDebug(Describe() + ": " + e.Message + " " + ErrorCode);
            throw;
        }
    }

    private static string ReadErrorCode(string body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return null;
        }
        // A body that is not an S3 error document carries no code.
        XmlDocument document = new XmlDocument();
        try
        {
            document.LoadXml(body);
        }
        catch (XmlException)
        {
            return null;
        }
        XmlNode code = document.SelectSingleNode("/Error/Code");
        return code == null ? null : code.InnerText;
    }

    /// <summary>
    /// Runs the request without reading a body.
    /// </summary>
    protected void ExecuteRequest()
    {
        GetResponse(CreateRequest(Method, null)).Close();
    }
}
