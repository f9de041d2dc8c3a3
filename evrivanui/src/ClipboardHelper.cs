using System.Diagnostics;
using System.Windows;
using System.Windows.Forms;

/// <summary>
/// Internal static class containing methods related to interaction with the operating system clipboard.
/// </summary>
public static class ClipboardHelper
{
    /// <summary>
    /// Sets text to the operating system clipboard.
    /// </summary>
    /// <param name="value">The text to be set to the operating system clipboard.</param>
    public static void CopyText(string value)
    {
        // Wrap within a "try-catch" block to handle native exceptions.
        try
        {
            // Any failure lands here, including the ThreadStateException that Windows Forms raises
            // when this is called off an STA thread, so callers see a message box rather than an
            // exception.
            System.Windows.Forms.Clipboard.SetText(value);
        }
        // Catch any native exceptions thrown.
        catch
        {
            // This may return null, for example when no holder could be found, so the name falls
            // back to the localized text below.
            System.Diagnostics.Process process = ClipboardOwner.FindProcess();

            // Assign the process name.
            string name = process != null ? process.ProcessName : LocalizedText.bh(48158);

            // Display a message box with a corresponding message.
            System.Windows.Forms.MessageBox.Show(LocalizedText.bh(48128) + name);
        }
    }

    /// <summary>
    /// Returns text from the operating system clipboard.
    /// </summary>
    /// <returns>Returns the text from the operating system clipboard.</returns>
    public static string GetClipboardText()
    {
        // Stays at its default only until one of the branches below assigns it, so the method
        // never returns this initial value.
        string str = default;

        // Wrap within a "try-catch" block to handle native exceptions.
        try
        {
            // Windows Forms returns an empty string, not null, when the clipboard holds no text.
            str = System.Windows.Forms.Clipboard.GetText();
        }
        // Catch any native exceptions thrown.
        catch
        {
            // Same lookup as in CopyText; a null result is handled the same way.
            System.Diagnostics.Process process = ClipboardOwner.FindProcess();

            // Assign the process name.
            string name = process != null ? process.ProcessName : LocalizedText.bh(48228);

            // On failure the caller gets an empty string rather than null, so it cannot tell a
            // failed read from an empty clipboard.
            str = string.Empty;

            // Display a message box with a corresponding message.
            System.Windows.Forms.MessageBox.Show(LocalizedText.bh(49044) + name);
        }

        // Holds the clipboard text, or an empty string when the read failed.
        return str;
    }
}
