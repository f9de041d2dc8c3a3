/// <summary>
/// The shell's icon for a file extension. Windows answers this through shell32, which this host
/// does not have, so no extension has a shell icon here and the result is null, which
/// FileIconCache turns into its fallback index.
/// </summary>
public static class ShellIcon
{
    /// <param name="extension">The extension, with its dot.</param>
    /// <param name="size">0 for the large icon, 1 for the small one.</param>
    /// <param name="linkOverlay">Whether the shortcut arrow is drawn over the icon.</param>
    public static System.Drawing.Icon ForExtension(string extension, int size, bool linkOverlay)
    {
        return null;
    }
}
