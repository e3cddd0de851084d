using System.Drawing;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // One line of status: the build's mark, when there is one, then the text in its colour.
    internal class StatusLine : Control
    {
        private readonly UiFont textFont = Theme.Regular(13);
        private BuildStatus? mark;
        private Color textColor = Theme.TextMuted;

        public StatusLine()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
        }

        public void Set(BuildStatus? status, string text, Color color)
        {
            mark = status;
            textColor = color;
            Text = text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            int x = 0;
            if (mark != null && mark != BuildStatus.NotInstalled)
            {
                Theme.DrawStatus(g, mark.Value, 0, (Height - 12) / 2);
                x = 18;
            }
            Gdi.Draw(g, Text, textFont, new Rectangle(x, 0, Width - x, Height), textColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
