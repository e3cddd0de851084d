using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // The big box on the right: a title and subtitle, and under them the image fitted into
    // the box, or the placeholder text while there is nothing to show.
    internal class PreviewBox : Control
    {
        private readonly UiFont titleFont = Theme.Bold(18);
        private readonly UiFont subtitleFont = Theme.Regular(13);
        private readonly UiFont placeholderFont = Theme.Regular(15);
        private string title = "", subtitle = "", placeholder;
        private Image image;

        public PreviewBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Panel;
        }

        public void Display(string title, string subtitle, Image image, string placeholder)
        {
            this.title = title ?? "";
            this.subtitle = subtitle ?? "";
            this.image = image;
            this.placeholder = placeholder;
            Invalidate();
        }

        public void SetImage(Image image)
        {
            this.image = image;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            using (Pen pen = new Pen(Theme.Border))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

            Gdi.Draw(g, title, titleFont, new Rectangle(12, 10, Width - 24, 24), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            Gdi.Draw(g, subtitle, subtitleFont, new Rectangle(12, 34, Width - 24, 18), Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

            Rectangle area = new Rectangle(12, 60, Width - 24, Height - 72);
            if (image != null && area.Width > 0 && area.Height > 0)
            {
                // as large as fits, keeping its proportions, centred
                float scale = Math.Min((float)area.Width / image.Width, (float)area.Height / image.Height);
                int w = (int)(image.Width * scale), h = (int)(image.Height * scale);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
            }
            else if (!string.IsNullOrEmpty(placeholder))
                Gdi.Draw(g, placeholder, placeholderFont, ClientRectangle, Theme.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
