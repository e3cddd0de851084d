/*
 * Draws a clickable flat button with a rounded outline. Its fill follows the disabled, pressed and
 * hover states tracked by its own mouse handlers. Each state change only invalidates, and OnPaint
 * picks the matching colors.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // A flat, owner-drawn button: white with a rounded outline and a soft gray hover fill.
    internal class FlatButton : Control
    {
        private readonly UiFont textFont = Theme.Bold(15);
        private bool hover, pressed;

        public FlatButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            Height = 38;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the parent's color makes the corners outside the rounded outline blend
            // with whatever the button sits on.
            g.Clear(Parent != null ? Parent.BackColor : Color.White);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // One pixel smaller than the control, so the outline's right and bottom edges stay
            // inside it.
            Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // Disabled beats pressed, which beats hover; a pressed button under the mouse shows
            // the pressed gray.
            Color fill = !Enabled ? Color.FromArgb(247, 247, 247) :
                pressed ? Color.FromArgb(230, 230, 230) :
                hover ? Color.FromArgb(244, 244, 244) : Color.White;

            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRectangle(rect, 4))
            using (SolidBrush brush = new SolidBrush(fill))
            using (Pen pen = new Pen(Theme.Border))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }

            Gdi.Draw(g, Text, textFont, ClientRectangle,
                Enabled ? Theme.Text : Theme.TextMuted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        protected override void OnMouseEnter(System.EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so dragging off the button while the mouse is held drops
        /// the pressed look.
        /// </summary>
        protected override void OnMouseLeave(System.EventArgs e) { hover = false; pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        /// <summary>
        /// Text and enabled state both change the drawing, so each repaints.
        /// </summary>
        protected override void OnTextChanged(System.EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnEnabledChanged(System.EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
    }
}
