using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using callback.CBFSConnect;
using CallbackFS;
using Xunit;

/// <summary>
/// The service as mono-service runs it, in this process: settings in a temp ProgramData, the
/// working directory "/", drives on a fresh bucket of moto_server (EVRIVAN_TEST_S3), then OnStart.
/// The settings and the drives container are read once per process, so every service test shares
/// this one start (collection "service", run one test at a time).
/// </summary>
public sealed class ServiceHost : IDisposable
{
    public static readonly Assembly Program = typeof(evrivan_svc.EvriVanService).Assembly;
    // The product id the service installs the driver under (a hidden string).
    public static string DriverId => (string)Program.GetType("ClientConstants").GetField("DefaultType").GetValue(null);

    public readonly string S3 = Environment.GetEnvironmentVariable("EVRIVAN_TEST_S3");
    public readonly string Bucket = "evrivan-" + Guid.NewGuid().ToString("N").Substring(0, 12);
    public readonly string Root = Path.Combine(Path.GetTempPath(), "evrivan-svc-" + Guid.NewGuid().ToString("N"));
    public string Settings => Path.Combine(Root, "EvriVan");
    readonly ServiceBase service = new evrivan_svc.EvriVanService();

    // Mounting point (drive letter of a removable drive) -> driveId. S: plain, M: memory cache,
    // F: a bucket that does not exist, E: metadata kept fresh for 1 second.
    public static readonly Dictionary<string, string> Drives = new Dictionary<string, string> { { "S:", "5a000001" }, { "M:", "5a000002" }, { "F:", "5a000003" }, { "E:", "5a000004" } };

    public ServiceHost()
    {
        if (string.IsNullOrEmpty(S3)) throw new InvalidOperationException("EVRIVAN_TEST_S3 is not set: the service tests need moto_server on 127.0.0.1 (see README and .ci/run)");
        WriteSettings(Settings, S3, Drive("5a000001", "S:", Bucket, 60, false)
            + Drive("5a000002", "M:", Bucket, 60, true)
            + Drive("5a000003", "F:", Bucket + "-missing", 60, false)
            + Drive("5a000004", "E:", Bucket, 1, false));
        Assert.Equal(200, Http("PUT", "").Item1);
        Environment.SetEnvironmentVariable("ProgramData", Root);
        Environment.CurrentDirectory = "/";
        Start();
    }

    public static void WriteSettings(string folder, string s3, string drives)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "account&1"), "<account><_19373>testkey</_19373><_19375>testsecret</_19375><_19386>" + s3 + "</_19386><_19388>us-east-1</_19388></account>");
        File.WriteAllText(Path.Combine(folder, "_10078"), "<LogList>" + drives + "</LogList>");
    }

    /// <summary>One removable drive on a bucket of the account "account&amp;1", with the entry cache on.</summary>
    public static string Drive(string id, string letter, string bucket, int timeoutSeconds, bool memoryCache)
    {
        return "<objDrive><driveId>" + id + "</driveId><drivePath>account&amp;1</drivePath><driveSettings>" + bucket + "</driveSettings>"
            + "<driveCacheSettings><_13635>STANDARD</_13635><_13637>False</_13637><_13639>False</_13639><_13036>False</_13036></driveCacheSettings>"
            + "<isReadOnly>False</isReadOnly><driveType>2</driveType><allowNetworkDrive>False</allowNetworkDrive><driveIcon>" + letter + "</driveIcon>"
            + "<driveLabel>label" + id + "</driveLabel><isStoragePresent>False</isStoragePresent><driverSettings><timeoutSeconds>" + timeoutSeconds + "</timeoutSeconds>"
            + "<maxSizeKb>1024</maxSizeKb><isEnabled>True</isEnabled><allowOverride>False</allowOverride><compress>" + memoryCache + "</compress><maxItems>16</maxItems>"
            + "<persist>" + memoryCache + "</persist><retryCount>4</retryCount></driverSettings></objDrive>";
    }

    public void Start() => Call(service, "OnStart", new object[] { new string[0] });

    public void Stop() => Call(service, "OnStop");

    public void Restart()
    {
        Stop();
        Start();
    }

    public void Dispose()
    {
        Stop();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    public static object Call(object target, string method, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        var flags = BindingFlags.Public | BindingFlags.NonPublic | (target is Type ? BindingFlags.Static : BindingFlags.Instance);
        try
        {
            return type.GetMethods(flags).First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target is Type ? null : target, args);
        }
        catch (TargetInvocationException e)
        {
            throw e.InnerException;
        }
    }

    public static object Call(string type, string method, params object[] args) => Call(Program.GetType(type, true), method, args);

    public static CBFS Mounted(string letter)
    {
        var drive = CBFS.Find(letter);
        Assert.True(drive != null, letter + " is not mounted");
        return drive;
    }

    /// <summary>A request of the test itself to moto, on the test bucket: status and body.</summary>
    public Tuple<int, byte[]> Http(string method, string key, byte[] body = null, string bucket = null)
    {
        var request = (HttpWebRequest)WebRequest.Create(S3 + "/" + (bucket ?? Bucket) + "/" + key);
        request.Method = method;
        // moto takes any well-formed signature, and answers a GET without one with 403.
        request.Headers["Authorization"] = "AWS4-HMAC-SHA256 Credential=testkey/20260101/us-east-1/s3/aws4_request, SignedHeaders=host, Signature=0";
        if (body != null)
        {
            request.ContentLength = body.Length;
            using (var s = request.GetRequestStream()) s.Write(body, 0, body.Length);
        }
        HttpWebResponse response;
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
        using (response)
        using (var data = new MemoryStream())
        {
            response.GetResponseStream().CopyTo(data);
            return Tuple.Create((int)response.StatusCode, data.ToArray());
        }
    }

    public void Put(string key, string text) => Assert.Equal(200, Http("PUT", key, Encoding.UTF8.GetBytes(text)).Item1);

    /// <summary>The object's text, or null when the server has none under the key.</summary>
    public string Get(string key)
    {
        var r = Http("GET", key);
        return r.Item1 == 200 ? Encoding.UTF8.GetString(r.Item2) : null;
    }

    public string Log => Logs(Settings);

    /// <summary>The log files of a settings folder, read beside the service's writer ("" while there are none).</summary>
    public static string Logs(string settings)
    {
        var folder = Path.Combine(settings, "Logs");
        if (!Directory.Exists(folder)) return "";
        return string.Concat(Directory.GetFiles(folder, "*.log").Select(f =>
        {
            using (var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) return reader.ReadToEnd();
        }));
    }

    /// <summary>Waits up to 10 s for a condition that a background thread (upload queue, log writer) makes true.</summary>
    public static bool Eventually(Func<bool> condition)
    {
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
            if (condition()) return true;
        return condition();
    }

    public static int ErrorOf(Action action) => Assert.Throws<ECBFSError>(action).ErrorCode;
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceHost>
{
}
