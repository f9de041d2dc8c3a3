using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;

/// <summary>
/// Update check against the server named by the EVRIVAN_UPDATE_URL environment variable: GET
/// {url}/version gives the latest version as text, GET {url}/setup gives its installer.
/// </summary>
public static class UpdateChecker
{
    private static string ServerUrl
    {
        get
        {
            return Environment.GetEnvironmentVariable("EVRIVAN_UPDATE_URL");
        }
    }

    /// <summary>
    /// The installer is kept in the temp folder under a fixed name, so a later session finds it.
    /// </summary>
    private static string SetupPath
    {
        get
        {
            return Path.Combine(Path.GetTempPath(), "evrivan-setup.exe");
        }
    }

    /// <summary>
    /// No server set, a server that does not answer and a reply that is no version all count as up
    /// to date, so the window still opens.
    /// </summary>
    public static bool IsUpToDate()
    {
        if (string.IsNullOrEmpty(ServerUrl))
        {
            return true;
        }
        try
        {
            using (WebResponse response = Get("version"))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Version latest;
                return !Version.TryParse(reader.ReadToEnd().Trim(), out latest) || latest <= Assembly.GetExecutingAssembly().GetName().Version;
            }
        }
        catch (WebException)
        {
            return true;
        }
    }

    /// <summary>
    /// Downloads the installer and starts it without waiting, so this program can exit while it runs.
    /// </summary>
    public static void RunUpdate()
    {
        using (WebResponse response = Get("setup"))
        using (FileStream file = File.Create(SetupPath))
        {
            response.GetResponseStream().CopyTo(file);
        }
        Process.Start(SetupPath);
    }

    /// <summary>
    /// The installer cannot be deleted while it runs, so the next normal session removes it.
    /// </summary>
    public static void Finish()
    {
        if (File.Exists(SetupPath))
        {
            File.Delete(SetupPath);
        }
    }

    /// <summary>
    /// A server that does not answer within 5 seconds throws WebException.
    /// </summary>
    private static WebResponse Get(string name)
    {
        WebRequest request = WebRequest.Create(ServerUrl.TrimEnd('/') + "/" + name);
        request.Timeout = 5000;
        return request.GetResponse();
    }
}
