using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The window path (update check, window, settings written on close) as `mono evrivanui.exe`
/// runs it, and the service control from the window in this process, where its toolbar can be
/// clicked.
/// </summary>
public class WindowTests
{
    [Fact]
    public void The_program_without_arguments_opens_its_main_window()
    {
        using (var s = new Sandbox())
        {
            var ui = s.Ui("");
            Assert.NotEqual(IntPtr.Zero, X.Find("EvriVan"));
            Assert.False(ui.HasExited);
        }
    }

    [Fact]
    public void A_newer_version_on_the_update_server_runs_its_installer_instead_of_the_window()
    {
        using (var s = new Sandbox())
        {
            var setup = s.Compile("setup", "class S { static void Main() { System.IO.File.WriteAllText(\"setup-ran\", \"\"); } }");
            int port = s.Server("update_server.py", "99.0", setup);
            var ui = s.Ui("", "EVRIVAN_UPDATE_URL", "http://127.0.0.1:" + port);
            Assert.True(ui.WaitForExit(30000), "the program did not exit for the update");
            Assert.True(0 == ui.ExitCode, s.Stderr.ToString());
            Assert.True(Sandbox.Until(() => File.Exists(Path.Combine(s.Dir, "setup-ran")), 10000), "the installer did not run");
        }
    }

    /// <summary>
    /// Closing the window writes the settings file it loaded (which the service reads too) and
    /// removes a leftover installer.
    /// </summary>
    [Fact]
    public void Closing_the_window_writes_the_settings_and_keeps_what_the_file_held()
    {
        using (var s = new Sandbox())
        {
            var ini = Path.Combine(s.ProgramData, "EvriVan", "evrivan serviceconfig.ini");
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllLines(ini, new[] { "[Service]", "Level=3", "LogOnlyErrors=2" });
            var leftover = Path.Combine(s.Dir, "evrivan-setup.exe");
            File.WriteAllText(leftover, "");
            var ui = s.Ui("");
            var window = X.Find("EvriVan");
            Assert.NotEqual(IntPtr.Zero, window);
            X.Close(window);
            Assert.True(ui.WaitForExit(20000), "the window did not close");
            Assert.Equal(0, ui.ExitCode);
            var lines = File.ReadAllLines(ini);
            Assert.Contains("Level=3", lines);
            Assert.False(File.Exists(leftover));
            Assert.Contains("LogOnlyErrors=2", lines);
        }
    }

    /// <summary>
    /// The toolbar starts, restarts and stops the service through ShellIntegration, offering each
    /// command only in the state it suits, and the status label follows the service.
    /// </summary>
    [Fact]
    public void The_toolbar_starts_restarts_and_stops_the_service()
    {
        using (var s = new Sandbox())
        {
            Environment.SetEnvironmentVariable("EVRIVAN_SERVICE_EXE", s.ServiceExe());
            try
            {
                OnForm(form =>
                {
                    var bar = form.Controls.OfType<ToolStrip>().Single();
                    Func<string, ToolStripItem> item = text => bar.Items.Cast<ToolStripItem>().Single(i => i.Text == text);
                    var status = bar.Items.OfType<ToolStripLabel>().Single();
                    Func<string, bool> shows = state => Sandbox.Until(() => { Application.DoEvents(); return status.Text == state; }, 15000);
                    Assert.True(shows("Stopped") && item("Start").Enabled && !item("Stop").Enabled);
                    item("Start").PerformClick();
                    Assert.True(shows("Running") && !item("Start").Enabled && item("Restart").Enabled);
                    Assert.True(Sandbox.Until(() => s.ServiceLog == "start\n", 5000), s.ServiceLog);
                    item("Restart").PerformClick();
                    Assert.True(shows("Running"));
                    Assert.True(Sandbox.Until(() => s.ServiceLog == "start\nstop\nstart\n", 5000), s.ServiceLog);
                    item("Stop").PerformClick();
                    Assert.True(shows("Stopped") && item("Start").Enabled);
                    Assert.Equal("start\nstop\nstart\nstop\n", s.ServiceLog);
                });
            }
            finally { Environment.SetEnvironmentVariable("EVRIVAN_SERVICE_EXE", null); }
        }
    }

    /// <summary>Runs body on a shown MainForm on its own STA thread, then closes the form.</summary>
    static void OnForm(Action<Form> body)
    {
        Exception error = null;
        var thread = new Thread(() =>
        {
            // Renamed so that the title lookups of the other tests never find this window.
            var form = new MainForm { Text = "in-process" };
            form.Shown += (sender, e) =>
            {
                try { body(form); } catch (Exception ex) { error = ex; }
                form.Close();
            };
            Application.Run(form);
            form.Dispose();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        Assert.True(thread.Join(90000), "the window did not close");
        if (error != null) throw new Xunit.Sdk.XunitException(error.ToString());
    }
}
