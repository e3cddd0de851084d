/*
 * Draws a toggle as a rounded box holding a stroked checkmark, with text to its right. A click
 * anywhere on the control flips Checked, and its setter repaints and raises CheckedChanged.
 * FitToText sizes the width from TextLeft and the measured text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // Owner-drawn checkbox: a rounded white box holding a dark checkmark, then text.
    internal class FlatCheckBox : Control
    {
        private readonly UiFont textFont = Theme.Regular(15);
        private bool isChecked;

        public event EventHandler CheckedChanged;

        public FlatCheckBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 20;
            Cursor = Cursors.Hand;
        }

        public bool Checked
        {
            get { return isChecked; }
            set
            {
                // Assigning the current value neither repaints nor raises the event.
                if (isChecked == value) return;
                isChecked = value;
                Invalidate();
                if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
            }
        }

        public void FitToText()
        {
            // Box area plus text plus 2 px of slack; text 60 px wide gives a width of 88.
            Width = TextLeft + Gdi.Measure(this, Text, textFont).Width + 2;
        }

        private const int CheckBoxSize = 18;
        private const int TextLeft = 26;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : Theme.Panel);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Centers the box vertically. At the default height of 20, top is 1 and the box is
            // drawn at (1, 2), 16 by 16, inset so the 1.5 px border is not cut off.
            int top = (Height - CheckBoxSize) / 2;
            Rectangle box = new Rectangle(1, top + 1, CheckBoxSize - 2, CheckBoxSize - 2);
            using (System.Drawing.Drawing2D.GraphicsPath path = Theme.RoundedRectangle(box, 3))
            using (Pen pen = new Pen(Theme.CheckBorder, 1.5f))
            {
                g.FillPath(Brushes.White, path);
                g.DrawPath(pen, path);
            }

            if (isChecked)
            {
                // The checkmark's three points are fixed offsets from top, sized for the 18 px
                // box, so changing CheckBoxSize means moving them too.
                using (Pen pen = new Pen(Theme.Text, 2f)
                    { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(pen, new[]
                        {
                            new PointF(5f, top + 9.5f), new PointF(8f, top + 12.5f),
                            new PointF(13.5f, top + 5.5f)
                        });
            }

            Gdi.Draw(g, Text, textFont, new Rectangle(TextLeft, 0, Width - TextLeft, Height),
                Theme.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnClick(EventArgs e)
        {
            // Goes through the property, so a click both repaints and raises CheckedChanged.
            Checked = !Checked;
            base.OnClick(e);
        }
    }
}
