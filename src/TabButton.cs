/*
 * Draws a tab header whose look follows Active, which sets both the fill color and whether a
 * bottom border is drawn.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // Flat tab buttons: gray ground with light borders, the active one drawn white and open
    // at the bottom.
    internal class TabButton : Control
    {
        private readonly UiFont textFont = Theme.Regular(16);
        private bool active;

        public TabButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 27;
            Cursor = Cursors.Hand;
        }

        public bool Active
        {
            get { return active; }
            // Repaints on every set, even when the value is unchanged.
            set { active = value; Invalidate(); }
        }

        public void FitToText()
        {
            // Text width plus 8 px of padding on each side and 2 px for the left and right
            // borders.
            Width = Gdi.Measure(this, Text, textFont).Width + 16 + 2;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(active ? Color.White : Theme.Panel);

            using (Pen pen = new Pen(Theme.Border))
            {
                g.DrawLine(pen, 0, 0, Width - 1, 0);
                g.DrawLine(pen, 0, 0, 0, Height - 1);
                g.DrawLine(pen, Width - 1, 0, Width - 1, Height - 1);
                // Only inactive tabs get a bottom line, so the active tab has no border between it
                // and whatever lies below.
                if (!active) g.DrawLine(pen, 0, Height - 1, Width - 1, Height - 1);
            }

            Gdi.Draw(g, Text, textFont, new Rectangle(0, 2, Width, Height - 4), Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
