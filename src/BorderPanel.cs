using System.Drawing;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // A page: white, with a 1-pixel border, and the line between the sidebar and the right
    // column at DividerX (none while it is 0).
    internal class BorderPanel : Panel
    {
        private int dividerX;

        public BorderPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        public int DividerX
        {
            get { return dividerX; }
            set { dividerX = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            using (Pen pen = new Pen(Theme.Border))
            {
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
                if (dividerX > 0) g.DrawLine(pen, dividerX, 0, dividerX, Height - 1);
            }
        }
    }
}
