/*
 * Text box whose picture button copies its current text to the clipboard; its images and localized
 * tooltip are set in the constructor.
 */
using System.Windows.Forms;
using evrivan_ui.Properties;

public class PathTextBox : PictureButtonTextBox
{
    protected override void PictureClicked()
    {
        ClipboardHelper.CopyText(Text);
    }

    public PathTextBox()
    {
        HoverImage = Resources.ImageResource20;
        NormalImage = Resources.ImageResource21;
        ToolTipText = LocalizedText.Get(45310);
    }
}
