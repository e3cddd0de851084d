using System.Drawing;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // Text drawn through Gdi in a given font and colour. It wraps over several lines unless
    // given other flags.
    internal class TextBlock : Control
    {
        private UiFont textFont = Theme.Regular(14);
        private Color textColor = Theme.Text;
        private TextFormatFlags flags = TextFormatFlags.WordBreak;

        public TextBlock()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public UiFont TextFont
        {
            get { return textFont; }
            set { textFont = value; Invalidate(); }
        }

        public Color TextColor
        {
            get { return textColor; }
            set { textColor = value; Invalidate(); }
        }

        public TextFormatFlags Flags
        {
            get { return flags; }
            set { flags = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : Color.White);
            Gdi.Draw(e.Graphics, Text, textFont, ClientRectangle, textColor, flags);
        }

        protected override void OnTextChanged(System.EventArgs e) { Invalidate(); base.OnTextChanged(e); }
    }
}
