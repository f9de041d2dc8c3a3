/// <summary>
/// The process holding the clipboard open. Windows answers this through user32, which this host
/// does not have, so no holder is ever known here and the result is null, which ClipboardHelper
/// handles with its fallback text.
/// </summary>
public static class ClipboardOwner
{
    public static System.Diagnostics.Process FindProcess()
    {
        return null;
    }
}
