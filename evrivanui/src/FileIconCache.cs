using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Internal static class containing methods related to the retrieval of associated file or folder icons.
/// </summary>
public static class FileIconCache
{
    #region --Variables--

    /// <summary>
    /// Maps file extensions to the index of their icon in the image list.
    /// </summary>
    private static readonly Dictionary<string, int> extensionIndexes = new Dictionary<string, int>();

    /// <summary>
    /// Is used as image list container for holding an integer-based collection of images.
    /// </summary>
    private static ImageList imageList = null;

    #endregion

    #region --Getters / Setters--

    /// <summary>
    /// Gets the image list, creating it with the built-in images on first use.
    /// </summary>
    private static ImageList IconImageList
    {
        // Built lazily on first access, and nothing in this getter takes a lock; both public
        // members below reach it through here.
        get
        {
            // Check if the image list is null.
            if (imageList == null)
            {
                // Instantiate the image list.
                imageList = new ImageList
                {
                    ImageSize = new System.Drawing.Size(16, 16),
                    ColorDepth = ColorDepth.Depth32Bit
                };

                // These six images fill indexes 0 to 5 in this order, so the fallback index 1 used
                // by GetIconIndex is the second one, and the first icon added per extension gets
                // index 6. Reordering or inserting here shifts every fixed index.
                imageList.Images.AddRange(new Image[]
                {
                        evrivan_ui.Properties.Resources.ImageResource43,
                        evrivan_ui.Properties.Resources.ImageResource26,
                        evrivan_ui.Properties.Resources.ImageResource44,
                        evrivan_ui.Properties.Resources.ImageResource13,
                        evrivan_ui.Properties.Resources.ImageResource81,
                        evrivan_ui.Properties.Resources.ImageResource6
                });
            }

            // Returns the single shared instance; callers see the per-extension icons as they are
            // appended.
            return imageList;
        }
    }

    /// <summary>
    /// Gets the image list holding the file icons.
    /// </summary>
    public static ImageList IconList
    {
        // Forces the lazy creation, so the built-in images are present before any caller reads an
        // index.
        get
        {
            // Same instance that GetIconIndex appends to, so indexes it returns are valid
            // positions in this list.
            return IconImageList;
        }
    }

    #endregion

    /// <summary>
    /// Attempts to add an icon to the user defined image lists if a match is found.
    /// </summary>
    /// <param name="path">The absolute path to a file.</param>
    /// <returns>Returns the total image list index for an image icon.</returns>
    public static int GetIconIndex(string path)
    {
        // Every early return below yields 1, the second built-in image, as the generic fallback
        // icon.
        int num = default;

        // Assign a thread lock on the object.
        lock (extensionIndexes)
        {
            // Set the default index.
            num = 1;

            // Check if the count exceeds the threshold.
            if (extensionIndexes.Count > 256)
            {
                // Return the default index.
                return num;
            }

            // Assign a null value to the extension string.
            string extension = null;

            // Retrieve the extension.
            try
            {
                // Retrieve the extension for a specific file.
                extension = System.IO.Path.GetExtension(path);
            }
            // Catch any exceptions thrown.
            catch (System.Exception e)
            {
                // Assert the exception.
                AppLogger.LogDebug(string.Format(LocalizedText.bh(48944), e));

                // Return the default index.
                return num;
            }

            // Check if the extension has an invalid value.
            if (string.IsNullOrEmpty(extension))
            {
                // Return the default index.
                return num;
            }

            // Check if the specified extension is contained in the dictionary.
            if (extensionIndexes.ContainsKey(extension))
            {
                // Return the index value.
                return extensionIndexes[extension];
            }

            // Call the "Icon" method.
            System.Drawing.Icon icon = ShellIcon.ForExtension(extension, 1, false);

            // Check if there's no icon instance.
            if (icon == null)
            {
                // Return the default index.
                return num;
            }

            // Wrap within a "try-catch" block to handle internal exceptions.
            try
            {
                // Set the icon to the image list.
                IconImageList.Images.Add(icon);
            }
            // Catch any internal exceptions thrown.
            catch (System.InvalidOperationException e)
            {
                // Assert the exception.
                AppLogger.LogDebug(e.ToString());

                // Return the default index.
                return num;
            }

            // Change the index value.
            num = IconImageList.Images.Count - 1;

            // Add the extension type and corresponding index of the icon image.
            extensionIndexes.Add(extension, num);

            // Return the result.
            return num;
        }
    }
}
