using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Every test shares one X display and finds windows by title, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A temp folder for one test and every process the test starts; Dispose kills them by id
/// (the service through the id in mono-service's lock file) and removes the folder.
/// </summary>
sealed class Sandbox : IDisposable
{
    // Beside the test assembly in the build output (Location may be a shadow copy).
    static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Sandbox).Assembly.CodeBase).LocalPath);
    public static readonly string Exe = Path.Combine(Bin, "evrivanui.exe");
    public static readonly string Repo = FindRepo();
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "evrivan-desktop-" + Guid.NewGuid().ToString("N"));
    public readonly StringBuilder Stderr = new StringBuilder();
    readonly List<Process> started = new List<Process>();
    readonly List<string> locks = new List<string>();

    public Sandbox() { Directory.CreateDirectory(Dir); }

    public string ProgramData => Path.Combine(Dir, "pd");

    static string FindRepo()
    {
        var dir = Bin;
        while (!File.Exists(Path.Combine(dir, "evrivan.slnx"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>
    /// Starts a process with only the EvriVan variables given here (ProgramData and TMPDIR point
    /// into the sandbox), so nothing leaks in from the test process.
    /// </summary>
    public Process Start(string file, string args, params string[] env)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, WorkingDirectory = Dir,
            RedirectStandardError = true, RedirectStandardOutput = true
        };
        foreach (var name in new[] { "EVRIVAN_SERVICE_EXE", "EVRIVAN_UPDATE_URL", "EVRIVAN_SERVER_URL" })
            psi.EnvironmentVariables.Remove(name);
        psi.EnvironmentVariables["ProgramData"] = ProgramData;
        psi.EnvironmentVariables["TMPDIR"] = Dir;
        psi.EnvironmentVariables["MONO_HELP_VIEWER"] = "true";
        for (int i = 0; i < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
        var p = Process.Start(psi);
        started.Add(p);
        p.ErrorDataReceived += (s, e) => { lock (Stderr) Stderr.AppendLine(e.Data); };
        p.BeginErrorReadLine();
        p.BeginOutputReadLine();
        return p;
    }

    /// <summary>Runs evrivanui.exe as the program starts: `mono evrivanui.exe [task]`.</summary>
    public Process Ui(string task, params string[] env) => Start("mono", "\"" + Exe + "\" " + task, env);

    /// <summary>Compiles a small program with Mono's mcs into the sandbox.</summary>
    public string Compile(string name, string source, string refs = "")
    {
        var cs = Path.Combine(Dir, name + ".cs");
        var exe = Path.Combine(Dir, name + ".exe");
        File.WriteAllText(cs, source);
        var p = Start("mcs", refs + " -out:\"" + exe + "\" \"" + cs + "\"");
        Assert.True(p.WaitForExit(60000) && p.ExitCode == 0, "mcs failed: " + Stderr);
        return exe;
    }

    /// <summary>
    /// A service exe whose OnStart and OnStop append "start" and "stop" to svc.log beside it
    /// (mono-service runs it in its own folder). Its lock file is noted for cleanup.
    /// </summary>
    public string ServiceExe()
    {
        var exe = Compile("svc" + Guid.NewGuid().ToString("N").Substring(0, 8), @"
using System.IO; using System.ServiceProcess;
class Svc : ServiceBase {
  protected override void OnStart(string[] a) { File.AppendAllText(""svc.log"", ""start\n""); }
  protected override void OnStop() { File.AppendAllText(""svc.log"", ""stop\n""); }
  static void Main() { ServiceBase.Run(new Svc()); }
}", "-r:System.ServiceProcess.dll");
        locks.Add(Path.Combine(Path.GetTempPath(), Path.GetFileName(exe) + ".lock"));
        locks.Add(Path.Combine(Dir, Path.GetFileName(exe) + ".lock"));
        return exe;
    }

    public string ServiceLog => File.Exists(Path.Combine(Dir, "svc.log")) ? File.ReadAllText(Path.Combine(Dir, "svc.log")) : "";

    /// <summary>A python3 stand-in from stubs/ on a free 127.0.0.1 port, once it answers.</summary>
    public int Server(string script, params string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Start("python3", string.Join(" ", new[] { "\"" + Path.Combine(Repo, "stubs", script) + "\"", port.ToString() }.Concat(args)));
        Until(() => { try { new TcpClient("127.0.0.1", port).Close(); return true; } catch (SocketException) { return false; } }, 10000);
        return port;
    }

    public static bool Until(Func<bool> condition, int ms)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(ms);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            Thread.Sleep(100);
        }
        return true;
    }

    public static bool Alive(int pid) { try { return !Process.GetProcessById(pid).HasExited; } catch (ArgumentException) { return false; } }

    public void Dispose()
    {
        foreach (var p in started) try { if (!p.HasExited) p.Kill(); } catch (InvalidOperationException) { }
        foreach (var l in locks)
        {
            int pid;
            if (File.Exists(l) && int.TryParse(File.ReadAllText(l).Trim(), out pid) && Alive(pid)) Process.GetProcessById(pid).Kill();
            File.Delete(l);
            File.Delete(l + ".stop");
        }
        foreach (var p in started) p.WaitForExit(5000);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// The shared X display: windows by title (xwininfo, Debian x11-utils), a key press (XTest) and
/// the window manager's close request (WM_DELETE_WINDOW).
/// </summary>
static class X
{
    public static List<Tuple<IntPtr, string>> Windows()
    {
        var psi = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true };
        using (var p = Process.Start(psi))
        {
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return Regex.Matches(text, "^\\s*(0x[0-9a-f]+) \"([^\"]*)\"", RegexOptions.Multiline).Cast<Match>()
                .Select(m => Tuple.Create(new IntPtr(Convert.ToInt64(m.Groups[1].Value, 16)), m.Groups[2].Value)).ToList();
        }
    }

    /// <summary>
    /// The window with this title, waiting up to 20 s; Zero when none comes. A window is created
    /// before its program takes input, so this gives it a second more.
    /// </summary>
    public static IntPtr Find(string title)
    {
        IntPtr found = IntPtr.Zero;
        Sandbox.Until(() => (found = Windows().Where(w => w.Item2 == title).Select(w => w.Item1).FirstOrDefault()) != IntPtr.Zero, 20000);
        Thread.Sleep(1000);
        return found;
    }

    public static void Key(string keysym)
    {
        Display(d =>
        {
            uint code = XKeysymToKeycode(d, XStringToKeysym(keysym));
            XTestFakeKeyEvent(d, code, true, IntPtr.Zero);
            XTestFakeKeyEvent(d, code, false, IntPtr.Zero);
        });
    }

    public static void Close(IntPtr window)
    {
        Display(d =>
        {
            var ev = new long[24];
            ev[0] = 33; // ClientMessage
            ev[4] = window.ToInt64();
            ev[5] = XInternAtom(d, "WM_PROTOCOLS", false).ToInt64();
            ev[6] = 32;
            ev[7] = XInternAtom(d, "WM_DELETE_WINDOW", false).ToInt64();
            XSendEvent(d, window, false, IntPtr.Zero, ev);
        });
    }

    static void Display(Action<IntPtr> action)
    {
        IntPtr d = XOpenDisplay(IntPtr.Zero);
        Assert.NotEqual(IntPtr.Zero, d);
        action(d);
        XFlush(d);
        XCloseDisplay(d);
    }

    [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr d);
    [DllImport("libX11.so.6")] static extern int XFlush(IntPtr d);
    [DllImport("libX11.so.6")] static extern IntPtr XStringToKeysym(string name);
    [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr d, IntPtr keysym);
    [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr d, string name, bool onlyIfExists);
    [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr d, IntPtr w, bool propagate, IntPtr mask, long[] ev);
    [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr d, uint code, bool press, IntPtr delay);
}
