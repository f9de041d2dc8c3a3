using System;
using System.Text;
using System.Net;
using System.IO;

internal static class PayloadUploader
{
    public static void PostPayload(string payload)
    {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(UrlBuilder.ServiceUrl);
        request.Method = StringTable.Get(29839);
        byte[] bytes = new UTF8Encoding().GetBytes(payload);
        // With buffering off and chunking off, ContentLength must equal the exact byte count. Here
        // it is UTF-8 bytes, not characters, so "é" counts as 2.
        request.AllowWriteStreamBuffering = false;
        request.SendChunked = false;
        request.ContentLength = bytes.Length;
        using (Stream requestStream = request.GetRequestStream())
            requestStream.Write(bytes, 0, bytes.Length);
        // GetResponse throws WebException on an error status. The body is read fully and discarded
        // so that disposing releases the connection.
        using (WebResponse webResponse = request.GetResponse())
        using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
            streamReader.ReadToEnd();
    }
}

internal sealed class ClientConstants
{
    public static string AgentName
    {
        get
        {
            // The agent name depends on process bitness, so 32-bit and 64-bit processes identify
            // themselves differently in reports and URLs.
            if (!NativeFileApi.Is64BitProcess())
                return StringTable.Get(29928);

            return StringTable.Get(29932);
        }
    }

    public static string AgentVersion
    {
        get { return StringTable.Get(19802); }
    }

    public static string AgentVendor
    {
        get { return StringTable.Get(19819); }
    }

    public static string[] SupportedTypes = new string[] { StringTable.Get(19585) };
    public static string DefaultType = StringTable.Get(17989);
}

internal static class UrlBuilder
{
    /// <summary>
    /// Format value to url-safe string
    /// </summary>
    private static string SafeString (string s)
    {
        // Null becomes an empty value instead of throwing ArgumentNullException.
        return Uri.EscapeDataString(s ?? string.Empty);
    }

    private static string MakeRequest (string svc, string argList)
    {
        // A null argList concatenates as empty, which gives the no-argument form.
        // EVRIVAN_SERVER_URL, when set, points the requests at a stand-in server on this machine.
        return (Environment.GetEnvironmentVariable("EVRIVAN_SERVER_URL") ?? StringTable.Get(29920)) + svc + StringTable.Get(29724) + ClientConstants.AgentName + argList;
    }

    private static string MakeRequestNoArgs (string svc)
    {
        return MakeRequest(svc, null);
    }

    public static string ServiceUrl
    {
        get { return MakeRequestNoArgs(StringTable.Get(29338)); }
    }

    public static string StatusUrl
    {
        get { return MakeRequestNoArgs(StringTable.Get(29348)); }
    }


    internal static class AccountUrls
    {
        public static string ForAccount (string account)
        {
            // The account is appended unescaped, unlike the values in BuildRequestUrl.
            return MakeRequest(StringTable.Get(29758), StringTable.Get(29787) + account);
        }
    }

    internal static class ApiUrls
    {
        public static string BuildRequestUrl (string account, string key, string resource, string[] items, string extra = null)
        {
            string svc = StringTable.Get(29778);
            string[] parts = new string[7];
            // The account and key are escaped individually before formatting, so their reserved
            // characters cannot alter the query structure.
            parts[0] = string.Format(StringTable.Get(29605), SafeString(account), SafeString(key), 5250987863945345739L);
            parts[1] = StringTable.Get(29634);
            parts[2] = SafeString(resource);
            parts[3] = StringTable.Get(29677);
            // Items are joined first and then escaped as one value, so the separator is escaped
            // too. Null items yield an empty value.
            parts[4] = SafeString(string.Join(StringTable.Get(29442), items ?? new string[0]));
            parts[5] = StringTable.Get(29456);
            // A null extra still produces its separator part, followed by an empty value.
            parts[6] = SafeString(extra);
            return MakeRequest(svc, string.Concat(parts));
        }

        public static string ForResource (string resource, string name)
        {
            // The resource and name are inserted unescaped.
            return MakeRequest(StringTable.Get(29472), StringTable.Get(29525) + resource + StringTable.Get(29285) + name);
        }

        public static string ForUser (string user)
        {
            return MakeRequest(StringTable.Get(28942), StringTable.Get(28694) + user);
        }

        public static string ForItem (string item)
        {
            return MakeRequest(StringTable.Get(28717), StringTable.Get(15044) + item);
        }
    }
}
