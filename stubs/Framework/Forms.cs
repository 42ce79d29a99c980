// Stand-in for the launcher's framework: its Windows Forms controls and image list.
using System;
using System.Collections.ObjectModel;
using System.Drawing;

namespace Alririo.Empowering.Windows.Forms
{
    public class UserControl : System.Windows.Forms.UserControl
    {
    }

    /// <summary>
    /// An image button that acts as a radio button: checking one unchecks its sibling ImageRadios.
    /// </summary>
    public class ImageRadio : System.Windows.Forms.Control
    {
        private bool isChecked;
        private bool hovered;
        private bool pressed;

        public Image NormalImage { get; set; }
        public Image HoveredImage { get; set; }
        public Image PressedImage { get; set; }
        public Image DisabledImage { get; set; }
        public bool TextVisiable { get; set; }
        public event EventHandler CheckedChanged;

        public ImageRadio()
        {
            SetStyle(System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, true);
            Size = new Size(110, 40);
        }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                if (isChecked == value)
                {
                    return;
                }
                isChecked = value;
                if (value && Parent != null)
                {
                    foreach (System.Windows.Forms.Control sibling in Parent.Controls)
                    {
                        ImageRadio radio = sibling as ImageRadio;
                        if (radio != null && radio != this)
                        {
                            radio.Checked = false;
                        }
                    }
                }
                Invalidate();
                if (CheckedChanged != null)
                {
                    CheckedChanged(this, EventArgs.Empty);
                }
            }
        }

        protected override void OnMouseEnter(EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hovered = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(System.Windows.Forms.MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(System.Windows.Forms.MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }

        protected override void OnClick(EventArgs e)
        {
            Checked = true;
            base.OnClick(e);
        }

        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            Image image = !Enabled ? DisabledImage : (pressed || isChecked) ? PressedImage : hovered ? HoveredImage : NormalImage;
            if (image != null)
            {
                e.Graphics.DrawImage(image, 0, 0, Height, Height);
            }
            if (TextVisiable)
            {
                Color color = Enabled ? (isChecked ? Color.RoyalBlue : ForeColor) : SystemColors.GrayText;
                System.Windows.Forms.TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(Height, 0, Width - Height, Height), color,
                    System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.Left);
            }
            base.OnPaint(e);
        }
    }
}

namespace Alririo.Empowering.Windows.Forms.Util
{
    /// <summary>
    /// An ordered list of images.
    /// </summary>
    public class AlphaImageList : Collection<Image>
    {
    }
}
