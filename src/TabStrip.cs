using System.Drawing;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // The row of tab buttons and the logo. It overlaps the page below by its bottom pixel
    // row and draws the page's top edge there, which the active tab leaves open.
    internal class TabStrip : Control
    {
        public TabStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            using (Pen pen = new Pen(Theme.Border))
                e.Graphics.DrawLine(pen, 0, Height - 1, Width - 1, Height - 1);
        }
    }
}
