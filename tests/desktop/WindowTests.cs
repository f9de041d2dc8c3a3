using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using evrivan_ui;
using Xunit;

/// <summary>
/// The window path (U1, U7, U8) as `mono evrivanui.exe` runs it, and the service control from
/// the window (U2) in this process, where its toolbar can be clicked.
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
    /// No update server, one that does not answer and a reply that is no newer version all leave
    /// the program up to date, so the window opens.
    /// </summary>
    [Fact]
    public void Only_a_newer_version_from_an_answering_server_counts_as_out_of_date()
    {
        using (var s = new Sandbox())
        {
            try
            {
                foreach (var url in new[] { null, "http://127.0.0.1:9", "http://127.0.0.1:" + s.Server("update_server.py", "no-version"),
                    "http://127.0.0.1:" + s.Server("update_server.py", typeof(MainForm).Assembly.GetName().Version.ToString()) })
                {
                    Environment.SetEnvironmentVariable("EVRIVAN_UPDATE_URL", url);
                    Assert.True(UpdateChecker.IsUpToDate(), url);
                }
            }
            finally { Environment.SetEnvironmentVariable("EVRIVAN_UPDATE_URL", null); }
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

    /// <summary>
    /// The tree uses the shared icon list under an account node, and selecting a node puts its
    /// path in the path box; with no service installed the status reads Stopped and only Start is
    /// offered.
    /// </summary>
    [Fact]
    public void The_window_joins_tree_icons_and_path_box_and_reads_a_missing_service_as_stopped()
    {
        OnForm(form =>
        {
            var tree = form.Controls.OfType<TreeView>().Single();
            Assert.Same(FileIconCache.IconList, tree.ImageList);
            var root = Assert.IsType<AccountTreeNode>(tree.Nodes.Cast<TreeNode>().Single());
            tree.SelectedNode = root;
            Assert.Equal(root.FullPath, form.Controls.OfType<PathTextBox>().Single().Text);
            Assert.False(ShellIntegration.IsInstalled);
            Assert.Equal(ServiceControllerStatus.Stopped, ShellIntegration.Status);
            var bar = form.Controls.OfType<ToolStrip>().Single();
            Assert.IsType<BorderlessToolStripRenderer>(bar.Renderer);
            Assert.Equal(new[] { true, false, false }, bar.Items.OfType<ToolStripButton>().Select(b => b.Enabled));
        });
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
