using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Shows a crash report; ShowDialog returns OK when the user chooses to send it and Cancel
/// otherwise, closing the window included.
/// </summary>
public class ExceptionReportForm : Form
{
    public ExceptionReportForm(string message)
    {
        Text = "Error report";
        ClientSize = new Size(520, 360);
        StartPosition = FormStartPosition.CenterScreen;

        var report = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            Text = message,
            Dock = DockStyle.Fill
        };
        var send = new Button { Text = "Send report", DialogResult = DialogResult.OK, AutoSize = true };
        var dontSend = new Button { Text = "Don't send", DialogResult = DialogResult.Cancel, AutoSize = true };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
        buttons.Controls.Add(dontSend);
        buttons.Controls.Add(send);

        Controls.Add(report);
        Controls.Add(buttons);
        AcceptButton = send;
        CancelButton = dontSend;
    }
}
