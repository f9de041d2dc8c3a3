using System;

/// <summary>
/// The account a request is built with: access key, secret, region, and where the
/// endpoint is reached (host, SSL, path-style addressing).
/// </summary>
internal class ClientCredentials
{
    public string AccessKey = string.Empty;

    public string SecretKey = string.Empty;

    public string Region = string.Empty;

    public bool UseExtraHeader;

    /// <summary>
    /// Host and optional port of the endpoint, without scheme, e.g. "s3.amazonaws.com" or
    /// "127.0.0.1:5099".
    /// </summary>
    public string Host = string.Empty;

    public bool UseSsl = true;

    public bool PathStyle;

    /// <summary>
    /// Builds the credentials from the account record. An endpoint written with "http://" turns
    /// SSL off; an endpoint whose host is an IP address is addressed path-style.
    /// </summary>
    public static ClientCredentials FromProfile(ServerProfile profile)
    {
        ClientCredentials credentials = new ClientCredentials();
        credentials.AccessKey = profile.AccountName;
        credentials.SecretKey = profile.AccountKey;
        credentials.Region = profile.Region;
        string endpoint = profile.Endpoint.Trim().TrimEnd('/');
        if (endpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            credentials.UseSsl = false;
            endpoint = endpoint.Substring(7);
        }
        else if (endpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            endpoint = endpoint.Substring(8);
        }
        credentials.Host = endpoint;
        credentials.PathStyle = Uri.CheckHostName(endpoint.Split(':')[0]) == UriHostNameType.IPv4;
        return credentials;
    }
}
