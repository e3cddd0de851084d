/*
 * Shows a scrollable list of builds grouped under category headers, with a fixed status legend
 * pinned below it, and lets the user pick one build by click or arrow key. SetBuilds flattens the
 * manifest into rows that carry precomputed content offsets. Painting, hit-testing and wheel
 * scrolling all map those offsets through the shared scroll value. The selection lives in one
 * field whose setter repaints and raises SelectedChanged. Each build's status is pulled from the
 * delegate passed to SetBuilds every time its row is painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // The build list — category headers with the builds underneath, and a legend at the
    // bottom. Drawn by hand (owner drawn) so scrolling stays under our control.
    internal class BuildList : Control
    {
        /// <summary>
        /// Pixel sizes for the category header, each build row, the gap between categories, and the
        /// legend strip reserved at the bottom of the control.
        /// </summary>
        private const int HeaderHeight = 22;
        private const int RowHeight = 18;
        private const int Separator = 10;
        private const int LegendHeight = 47;

        private readonly UiFont headerFont = Theme.SemiBold(14);
        private readonly UiFont rowFont = Theme.Regular(13);
        private readonly UiFont legendFont = Theme.Regular(11);

        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Total height of all rows in content coordinates, set by SetBuilds and used to bound
        /// scrolling.
        /// </summary>
        private int contentHeight;
        /// <summary>
        /// Pixels of content scrolled off the top, kept between 0 and contentHeight minus
        /// ListHeight by the wheel handler.
        /// </summary>
        private int scroll;
        /// <summary>
        /// Placeholder until SetBuilds supplies the real lookup, so painting can call it without a
        /// null check.
        /// </summary>
        private Func<Build, BuildStatus> statusOf = delegate { return BuildStatus.NotInstalled; };
        private Build selected;

        public event EventHandler SelectedChanged;

        public BuildList()
        {
            // Selectable lets the control take focus for arrow keys, and double buffering with all
            // painting in OnPaint stops flicker when a scroll redraws everything.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Sidebar;
        }

        public Build Selected
        {
            get { return selected; }
            set
            {
                // Setting the same build again neither repaints nor raises the event.
                if (selected == value) return;
                selected = value;
                Invalidate();
                if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Rebuilds every row from scratch and resets scrolling to the top, but leaves the current
        /// selection untouched.
        /// </summary>
        public void SetBuilds(Manifest manifest, Func<Build, BuildStatus> status)
        {
            statusOf = status;
            rows.Clear();

            // Example: a first category with two builds puts its header at 0 and the builds at 22
            // and 40, so top reaches 58, and the next header lands at 58 + 10 = 68.
            int top = 0;
            bool first = true;
            if (manifest != null && manifest.Categories != null)
                foreach (Category category in manifest.Categories)
                {
                    // The separator goes only between categories, never above the first one.
                    if (!first) top += Separator;
                    first = false;

                    rows.Add(new Row { Top = top, Category = category });
                    top += HeaderHeight;

                    if (category.Builds != null)
                        foreach (Build build in category.Builds)
                        {
                            rows.Add(new Row { Top = top, Build = build });
                            top += RowHeight;
                        }
                }

            contentHeight = top;
            scroll = 0;
            Invalidate();
        }

        /// <summary>
        /// Status is read through statusOf at paint time, so a repaint is all it takes to show
        /// changed statuses.
        /// </summary>
        public void RefreshStatus() { Invalidate(); }

        /// <summary>
        /// Height left for rows once the legend strip is taken off.
        /// </summary>
        private int ListHeight { get { return Height - LegendHeight; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);

            foreach (Row row in rows)
            {
                // Rows partly above the top or partly into the legend are skipped whole rather
                // than clipped, so a row is either fully drawn or absent.
                int y = row.Top - scroll;
                if (y < 0) continue;
                if (y + (row.Category != null ? HeaderHeight : RowHeight) > ListHeight) continue;

                if (row.Category != null)
                {
                    using (SolidBrush band = new SolidBrush(Theme.Panel))
                        g.FillRectangle(band, 0, y, Width, HeaderHeight);
                    Gdi.Draw(g, row.Category.Name, headerFont,
                        new Rectangle(0, y, Width, HeaderHeight),
                        Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                            TextFormatFlags.VerticalCenter);
                }
                else
                {
                    Rectangle rowRect = new Rectangle(0, y, Width, RowHeight);

                    if (row.Build == selected)
                    {
                        using (SolidBrush fill = new SolidBrush(Theme.SelectedFill))
                            g.FillRectangle(fill, rowRect);
                        using (Pen border = new Pen(Theme.SelectedBorder))
                            g.DrawRectangle(border, 0, y, Width - 1, RowHeight - 1);
                    }

                    // The name starts 16 px in and stops 28 px short of the right edge, leaving
                    // room for the status mark drawn 20 px from the right.
                    Gdi.Draw(g, row.Build.DisplayName, rowFont,
                        new Rectangle(16, y, Width - 16 - 28, RowHeight),
                        Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter |
                            TextFormatFlags.NoPadding);

                    Theme.DrawStatus(g, statusOf(row.Build), Width - 8 - 12, y + 3);
                }
            }

            DrawLegend(g);
        }

        // Bottom portion with a key for the status marks.
        private void DrawLegend(Graphics g)
        {
            // The legend starts exactly where ListHeight ends, so rows and legend never overlap.
            int y = Height - LegendHeight;

            using (Pen line = new Pen(Theme.BorderLight))
                g.DrawLine(line, 0, y, Width, y);

            DrawLegendLine(g, BuildStatus.Installed, "installed", y + 9);
            DrawLegendLine(g, BuildStatus.UpdateAvailable, "update available", y + 26);
        }

        private void DrawLegendLine(Graphics g, BuildStatus status, string text, int y)
        {
            Theme.DrawStatus(g, status, 12, y + 1);
            Gdi.Draw(g, text, legendFont, new Point(30, y), Theme.TextMuted, TextFormatFlags.NoPadding);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Focus is taken first so that arrow keys reach this control after any click,
            // including clicks on headers or the legend.
            Focus();
            if (e.Y >= ListHeight) return;

            // Converts to content coordinates. Only build rows are hit-tested, so clicks on
            // headers or category gaps leave the selection alone.
            int contentY = e.Y + scroll;
            foreach (Row row in rows)
                if (row.Build != null && contentY >= row.Top && contentY < row.Top + RowHeight)
                {
                    Selected = row.Build;
                    break;
                }
            base.OnMouseDown(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            int maxScroll = Math.Max(0, contentHeight - ListHeight);
            // One notch up (Delta 120) moves 3 rows, or 54 px, toward the top, and integer
            // division means deltas smaller than 120 move nothing. Example bound: contentHeight
            // 400 and Height 300 give ListHeight 253 and a maxScroll of 147.
            scroll = Math.Max(0, Math.Min(maxScroll, scroll - e.Delta / 120 * RowHeight * 3));
            Invalidate();
            base.OnMouseWheel(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, Up and Down would be used for focus navigation and would never reach
            // OnKeyDown.
            if (keyData == Keys.Up || keyData == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down)
            {
                List<Build> all = new List<Build>();
                foreach (Row row in rows) if (row.Build != null) all.Add(row.Build);

                // IndexOf gives -1 when nothing is selected, so either key then picks the first
                // build (Up: Max(0, -2) = 0; Down: Min(Count - 1, 0) = 0). With no builds, index
                // ends at -1 and the range check changes nothing.
                int index = all.IndexOf(selected);
                index = e.KeyCode == Keys.Up ? Math.Max(0, index - 1) : Math.Min(all.Count - 1, index + 1);
                if (index >= 0 && index < all.Count) Selected = all[index];
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// One laid-out line. Top is in content coordinates before scrolling, and SetBuilds sets
        /// exactly one of Category or Build.
        /// </summary>
        private class Row
        {
            public int Top;
            public Category Category;
            public Build Build;
        }
    }
}
