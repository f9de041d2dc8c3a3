/*
 * Draws tool strips in the professional style but with no border.
 */
using System.Windows.Forms;

public class BorderlessToolStripRenderer : ToolStripProfessionalRenderer
{
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
    }
}
