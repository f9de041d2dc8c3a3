using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// The one-off tasks and the crash path, each run as the program starts it:
/// `mono evrivanui.exe TASK` under the test's X display.
/// </summary>
public class TaskTests
{
    const string NoMsiexec = "/usr/bin:/bin";

    [Fact]
    public void Initialize_starts_the_installed_service_and_returns_once_it_runs()
    {
        using (var s = new Sandbox())
        {
            var svc = s.ServiceExe();
            var ui = s.Ui("initialize", "EVRIVAN_SERVICE_EXE", svc);
            Assert.True(ui.WaitForExit(30000), "initialize did not end");
            Assert.Equal(0, ui.ExitCode);
            Assert.True(Sandbox.Alive(int.Parse(File.ReadAllText(svc + ".lock"))));
            Assert.True(Sandbox.Until(() => s.ServiceLog == "start\n", 5000), s.ServiceLog);
        }
    }

    [Fact]
    public void Unmount_stops_the_running_service_and_waits_until_it_has_stopped()
    {
        using (var s = new Sandbox())
        {
            var svc = s.ServiceExe();
            var service = s.Start("mono-service", "-l:\"" + svc + ".lock\" -d:\"" + s.Dir + "\" \"" + svc + "\"");
            Assert.True(service.WaitForExit(20000) && Sandbox.Until(() => s.ServiceLog == "start\n", 10000));
            var ui = s.Ui("unmount", "EVRIVAN_SERVICE_EXE", svc);
            Assert.True(ui.WaitForExit(40000), "unmount did not end");
            Assert.Equal(0, ui.ExitCode);
            Assert.Equal("start\nstop\n", s.ServiceLog);
            Assert.False(File.Exists(svc + ".lock"));
        }
    }

    [Fact]
    public void Showkey_shows_a_box_titled_with_the_service_name_until_it_is_dismissed()
    {
        using (var s = new Sandbox())
        {
            var ui = s.Ui("showkey");
            Assert.NotEqual(System.IntPtr.Zero, X.Find(LocalizedText.bh(48318)));
            X.Key("Return");
            Assert.True(ui.WaitForExit(10000), "the box did not close");
            Assert.Equal(0, ui.ExitCode);
        }
    }

    [Fact]
    public void Deps_runs_msiexec_on_the_dokan_package_of_the_current_folder()
    {
        using (var s = new Sandbox())
        {
            var msi = Path.Combine(s.Dir, "Internal", "redist", "x86");
            Directory.CreateDirectory(msi);
            File.WriteAllBytes(Path.Combine(msi, "dokan_library.msi"), new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, 0 });
            var ui = s.Ui("deps", "PATH", Path.Combine(Sandbox.Repo, "stubs") + ":" + NoMsiexec);
            Assert.True(ui.WaitForExit(30000), "deps did not end");
            Assert.Equal(0, ui.ExitCode);
            Assert.Contains("dokan_library.msi: installed", s.Stderr.ToString());
        }
    }

    /// <summary>
    /// A task that throws (deps with no msiexec) reaches Main's catch: the error is logged, the
    /// report form opens, and Return sends the report to the crash-report stand-in.
    /// </summary>
    [Fact]
    public void A_failing_task_logs_the_error_shows_the_report_form_and_Return_sends_it()
    {
        using (var s = new Sandbox())
        {
            var reports = Path.Combine(s.Dir, "reports");
            int port = s.Server("report_server.py", reports);
            var ui = s.Ui("deps", "PATH", NoMsiexec, "EVRIVAN_SERVER_URL", "http://127.0.0.1:" + port + "/");
            Assert.NotEqual(System.IntPtr.Zero, X.Find("Error report"));
            var logs = Path.Combine(s.ProgramData, "EvriVan", "Logs");
            Assert.True(Sandbox.Until(() => Directory.Exists(logs) && Directory.GetFiles(logs, "evrivanui_*.log")
                .Any(f => File.ReadAllLines(f).Any(l => l.Contains(" Error ") && l.Contains("Program.HandleCommandLine"))), 10000), "no Error line in the log");
            X.Key("Return");
            var report = Path.Combine(reports, "report-1.txt");
            Assert.True(Sandbox.Until(() => File.Exists(report), 10000), "no report reached the server");
            Assert.Contains("Program.HandleCommandLine", File.ReadAllText(report));
            Assert.True(ui.WaitForExit(10000));
        }
    }
}
