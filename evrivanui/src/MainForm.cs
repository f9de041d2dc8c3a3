using System;
using System.Windows.Forms;
using evrivan_ui;

/// <summary>
/// The main window: a toolbar that starts, stops and restarts the service and shows its status,
/// the account tree, and a box holding the selected node's path.
/// </summary>
public class MainForm : Form
{
    private readonly ToolStripButton startButton = new ToolStripButton("Start");
    private readonly ToolStripButton stopButton = new ToolStripButton("Stop");
    private readonly ToolStripButton restartButton = new ToolStripButton("Restart");
    private readonly ToolStripLabel statusLabel = new ToolStripLabel();
    private readonly TreeView treeView = new TreeView();
    private readonly PathTextBox pathTextBox = new PathTextBox();
    private readonly Timer statusTimer = new Timer { Interval = 1000 };

    public MainForm()
    {
        Text = "EvriVan";
        ClientSize = new System.Drawing.Size(480, 360);

        var toolStrip = new ToolStrip { Renderer = new BorderlessToolStripRenderer() };
        toolStrip.Items.AddRange(new ToolStripItem[] { startButton, stopButton, restartButton, new ToolStripSeparator(), statusLabel });
        startButton.Click += (sender, e) => RunCommand(ShellIntegration.Start);
        stopButton.Click += (sender, e) => RunCommand(ShellIntegration.Stop);
        restartButton.Click += (sender, e) => RunCommand(ShellIntegration.Restart);

        // The tree's indexes are those of the shared icon list; the account node uses its index 5.
        treeView.Dock = DockStyle.Fill;
        treeView.ImageList = FileIconCache.IconList;
        treeView.Nodes.Add(new AccountTreeNode());
        treeView.AfterSelect += (sender, e) => pathTextBox.Text = e.Node.FullPath;

        pathTextBox.Dock = DockStyle.Top;
        pathTextBox.ReadOnly = true;

        // Docking runs from the last control added, so the toolbar sits above the path box and
        // the tree fills the rest.
        Controls.Add(treeView);
        Controls.Add(pathTextBox);
        Controls.Add(toolStrip);

        // The service starts and stops on its own time, so the status is read again every second.
        statusTimer.Tick += (sender, e) => UpdateStatus();
        statusTimer.Start();
        UpdateStatus();
    }

    /// <summary>
    /// ShellIntegration hands a failed command to a hidden copy of this program; the status shows
    /// the outcome once the service gets there.
    /// </summary>
    private void RunCommand(Action command)
    {
        command();
        UpdateStatus();
    }

    /// <summary>
    /// Start is offered only when the service is not running and Stop and Restart only when it is,
    /// because a command that fails relaunches this program to retry it.
    /// </summary>
    private void UpdateStatus()
    {
        bool running = ShellIntegration.IsRunning;
        statusLabel.Text = ShellIntegration.Status.ToString();
        startButton.Enabled = !running;
        stopButton.Enabled = running;
        restartButton.Enabled = running;
    }
}
