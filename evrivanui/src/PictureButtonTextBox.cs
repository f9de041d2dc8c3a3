/*
 * Base text box that hosts a 16x16 picture button inside its right edge, with subclasses deciding
 * through PictureClicked what a click does. The button is built on first access to PictureButton
 * and added as a child control, so any member that touches it creates it. Its image swaps between
 * HoverImage and NormalImage when the pointer enters or leaves the box or the button, and when
 * focus enters or leaves the box.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

public abstract class PictureButtonTextBox : TextBox
{
    private PictureBox pictureBox;
    /// <summary>
    /// The button takes NormalImage when it is created. Assign both images before ToolTipText or
    /// any other member creates the button, or it keeps the blank bitmap until the first swap.
    /// </summary>
    public Image HoverImage = new Bitmap(16, 16);
    public Image NormalImage = new Bitmap(16, 16);

    protected abstract void PictureClicked();

    public string ToolTipText
    {
        set
        {
            var label = new ToolTip();
            label.SetToolTip(PictureButton, value);
        }
    }

    public bool SetButtonVisible(bool visible)
    {
        PictureButton.Visible = visible;
        return visible;
    }

    private PictureBox PictureButton
    {
        get
        {
            if (pictureBox == null)
            {
                pictureBox = new PictureBox
                {
                    Cursor = Cursors.Hand,
                    Image = NormalImage,
                    Size = new System.Drawing.Size(16, 16)
                };
                pictureBox.Click += (sender, e) => PictureClicked();
                pictureBox.MouseEnter += (sender, e) => UpdateImage(true);
                pictureBox.MouseLeave += (sender, e) => UpdateImage(false);
                // While pressed the button shows the normal image, and on release it shows the
                // hover image again, which gives a pressed look.
                pictureBox.MouseDown += (sender, e) => pictureBox.Image = NormalImage;
                pictureBox.MouseUp += (sender, e) => pictureBox.Image = HoverImage;
                Controls.Add(pictureBox);
            }

            return pictureBox;
        }
    }

    private void UpdateImage(bool hovered)
    {
        PictureButton.Image = hovered ? HoverImage : NormalImage;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Keeps the button 2 pixels from the right edge and centred vertically. With ClientSize
        // 200x20 it sits at (182, 2).
        PictureButton.Location = new System.Drawing.Point(ClientSize.Width - PictureButton.Width - 2, (ClientSize.Height - PictureButton.Height) / 2);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        UpdateImage(true);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        UpdateImage(false);
    }

    protected override void OnEnter(EventArgs e)
    {
        base.OnEnter(e);
        UpdateImage(true);
    }

    protected override void OnLeave(EventArgs e)
    {
        base.OnLeave(e);
        UpdateImage(false);
    }
}
