/*
 * Turns unhandled exceptions into a user-facing crash report, and also routes WinForms UI-thread
 * exceptions into the inherited ReportException. Submit logs the message, then asks the user
 * whether to send it, either through a report form or through a localized message box if the form
 * fails, and uploads only on OK.
 */
using System;
using System.Windows.Forms;

internal sealed class UnhandledExceptionHandler : CrashReporter {
    public static UnhandledExceptionHandler Instance {
        get {
            return instance.Value;
        }
    }

    public override void RegisterHandlers() {
        base.RegisterHandlers();
        // Each call adds another subscription, so calling this twice would report every UI-thread
        // exception twice.
        Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(this.OnThreadException);
    }

    protected override void Submit(string message) {
        try {
            // Logging failures are swallowed so the user still sees the report prompt.
            AppLogger.LogError(message);
        } catch {
        }

        DialogResult result = DialogResult.Cancel;
        try {
            using (ExceptionReportForm form = new ExceptionReportForm(message)) {
                result = form.ShowDialog();
            }
        } catch {
            // The text goes to the clipboard before the fallback box so it stays available to
            // paste.
            ClipboardHelper.CopyText(message);
            result = System.Windows.Forms.MessageBox.Show(LocalizedText.GetString(32805) + LocalizedText.GetString(32881) + LocalizedText.GetString(33700) + LocalizedText.GetString(33787), LocalizedText.GetString(33653), System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Exclamation);
        }

        // Cancel or closing the dialog skips the upload.
        if (DialogResult.OK == result) {
            PayloadUploader.PostPayload(message);
        }
    }

    private void OnThreadException(object sender, System.Threading.ThreadExceptionEventArgs e) {
        this.ReportException(e.Exception);
    }

    /// <summary>
    /// The instance is created on first access to Instance.
    /// </summary>
    private static readonly Lazy<UnhandledExceptionHandler> instance = new Lazy<UnhandledExceptionHandler>(() => new UnhandledExceptionHandler());
}
