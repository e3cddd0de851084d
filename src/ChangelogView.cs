/*
 * Renders a scrollable document of site links, a welcome line, and then either a status message or
 * dated groups of changelog entries; a clicked link is opened through the shell. All layout lives
 * in Arrange. It runs once as a measuring pass to size the scroll area, and again on each paint
 * offset by the scroll position, so both passes must advance y identically. The paint pass also
 * records the link rectangles that the mouse handlers hit-test. SetChangelog and SetMessage swap
 * the content and trigger both passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Reprise.Launcher
{
    // The Updater's Changelog tab: website links, then the recent changes grouped by date — a
    // marker bar and a zebra-striped row per entry, with an author badge. Owner-drawn so the
    // wrapping and scrolling stay under our control.
    internal class ChangelogView : ScrollableControl
    {
        /// <summary>
        /// Base address that the FAQ and Forums paths are appended to.
        /// </summary>
        private readonly string siteUrl;
        private readonly UiFont linkFont = Theme.Regular(11);
        private readonly UiFont dateFont = Theme.Regular(15);
        private readonly UiFont lineFont = Theme.Regular(11);

        private List<ChangelogDay> days = new List<ChangelogDay>();
        /// <summary>
        /// While this is non-null, Arrange shows it in place of any entries.
        /// </summary>
        private string message = "Loading the changelog...";

        // The clickable Web | FAQ | Forums links, in document coordinates.
        private readonly List<KeyValuePair<Rectangle, string>> links = new List<KeyValuePair<Rectangle, string>>();

        public ChangelogView(string siteUrl)
        {
            this.siteUrl = siteUrl;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            // Lets the base class show a vertical scrollbar sized from AutoScrollMinSize.
            AutoScroll = true;
        }

        public void SetChangelog(List<ChangelogDay> changelog)
        {
            // Null is treated as empty, and an empty list shows a placeholder message instead of
            // entries.
            days = changelog ?? new List<ChangelogDay>();
            message = days.Count == 0 ? "No changes listed yet." : null;
            UpdateScrollSize();
            Invalidate();
        }

        public void SetMessage(string text)
        {
            message = text;
            // Clearing days keeps the message as the only content.
            days = new List<ChangelogDay>();
            UpdateScrollSize();
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A width change rewraps the entry text, so the document height must be measured
            // again.
            UpdateScrollSize();
        }

        private void UpdateScrollSize()
        {
            // Measures outside of a paint. A width of 0 means only vertical scrolling is set up.
            using (Graphics g = CreateGraphics())
                AutoScrollMinSize = new Size(0, Arrange(g, false, 0));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // AutoScrollPosition.Y is zero or negative, so everything shifts up by the scrolled
            // amount.
            Arrange(e.Graphics, true, AutoScrollPosition.Y);
        }

        private const int MarginX = 12;

        private int ContentWidth { get { return ClientSize.Width - 2 * MarginX; } }

        // `draw` = false for a measuring pass: it lays everything out (the scroller needs the height)
        // but draws nothing. Returns the total document height.
        private int Arrange(Graphics g, bool draw, int dy)
        {
            // The links sit at y 10, the welcome line at 31, and the body starts at 52.
            int x = MarginX, y = 10;
            const int markerWidth = 14;

            // Rebuilt only on paint passes. The rectangles store y without dy, in document
            // coordinates.
            if (draw) links.Clear();

            // Top bar of the site links, separated by "|".
            string[,] siteLinks = new[,] { { "Web", siteUrl },
                                           { "FAQ", siteUrl + "/wiki/FAQ" },
                                           { "Forums", siteUrl + "/community/forums" } };
            for (int i = 0; i < siteLinks.GetLength(0); i++)
            {
                if (i > 0)
                {
                    if (draw) Gdi.Draw(g, "|", linkFont, new Point(x, y + dy), Color.Black);
                    x += Gdi.Measure(g, "|", linkFont).Width + 4;
                }

                Size linkSize = Gdi.Measure(g, siteLinks[i, 0], linkFont);
                if (draw)
                {
                    Gdi.Draw(g, siteLinks[i, 0], linkFont, new Point(x, y + dy), Theme.Link);
                    links.Add(new KeyValuePair<Rectangle, string>(new Rectangle(x, y, linkSize.Width, linkSize.Height), siteLinks[i, 1]));
                }
                x += linkSize.Width + 4;
            }

            y += 21;
            if (draw)
                Gdi.Draw(g, "Welcome to the Reprise updater. Below is a list of recent changes.", linkFont,
                    new Point(MarginX, y + dy), Color.Black);
            y += 21;

            if (message != null)
            {
                if (draw) Gdi.Draw(g, message, lineFont, new Point(MarginX, y + 6 + dy), Theme.TextMuted);
                // The message path ends the document early, and no entries are laid out.
                return y + 30;
            }

            foreach (ChangelogDay day in this.days)
            {
                y += 6;
                if (draw) Gdi.Draw(g, day.DateText, dateFont, new Point(MarginX, y + dy), Color.Black);
                y += 21;
                // The stripe index restarts for each day, so every day's first entry uses
                // ChangelogRow.
                int row = 0;
                foreach (ChangelogEntry entry in day.Entries ?? new List<ChangelogEntry>())
                {
                    y += 1;
                    string badge = string.IsNullOrEmpty(entry.Author) ? "" : "[" + entry.Author + "]";
                    int badgeWidth = badge.Length > 0 ? Gdi.Measure(g, badge, lineFont).Width + 4 : 0;
                    // Text starts after the margin, the marker, a 6 px gap and any badge, so with
                    // no badge badgeGap is 32. At a client width of 400, ContentWidth is 376 and
                    // messageWidth = 12 + 376 - 6 - 32 = 350, so the text ends 6 px inside the
                    // right edge. The floor of 50 keeps a very narrow view from wrapping into
                    // nothing.
                    int badgeGap = MarginX + markerWidth + 6 + badgeWidth;
                    int messageWidth = Math.Max(50, MarginX + ContentWidth - 6 - badgeGap);
                    Size messageSize = Gdi.Measure(g, entry.Text ?? "", lineFont, messageWidth);
                    int messageHeight = messageSize.Height;
                    // Each row gets at least 15 px for text plus 6 px of padding; for example,
                    // text measured 30 px tall gives a row of 36.
                    int rowHeight = Math.Max(15, messageHeight) + 6;

                    // Entries wholly outside the client area are not drawn, but y still advances
                    // below so that later entries keep the positions the measuring pass gave them.
                    if (draw && y + dy + rowHeight >= 0 && y + dy < ClientSize.Height)
                    {
                        using (SolidBrush marker = new SolidBrush(Theme.ChangelogMarker))
                            g.FillRectangle(marker, MarginX, y + dy, markerWidth, rowHeight);
                        using (SolidBrush zebra = new SolidBrush(row % 2 == 0 ? Theme.ChangelogRow : Theme.ChangelogRowAlt))
                            g.FillRectangle(zebra, MarginX + markerWidth, y + dy, ContentWidth - markerWidth, rowHeight);
                        if (badge.Length > 0)
                            Gdi.Draw(g, badge, lineFont, new Point(MarginX + markerWidth + 6, y + 3 + dy), Theme.Link);
                        Gdi.Draw(g, entry.Text ?? "", lineFont, new Rectangle(badgeGap, y + 3 + dy, messageWidth, messageHeight + 2), Color.Black, TextFormatFlags.WordBreak);
                    }

                    y += rowHeight;
                    row++;
                }
            }

            return y + 12;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            Cursor = LinkAt(e.Location) != null ? Cursors.Hand : Cursors.Default;
            base.OnMouseMove(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            string link = LinkAt(e.Location);
            if (link != null)
                Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            base.OnMouseClick(e);
        }

        private string LinkAt(Point location)
        {
            // Undoes the scroll: with AutoScrollPosition.Y at -40, a point at client y 5 maps to
            // document y 45, matching the stored rectangles.
            Point point = new Point(location.X - AutoScrollPosition.X, location.Y - AutoScrollPosition.Y);
            // The list comes from the last paint, so before the first paint nothing counts as a
            // link.
            foreach (KeyValuePair<Rectangle, string> link in links)
                if (link.Key.Contains(point)) return link.Value;
            return null;
        }

        /// <summary>
        /// Paint positions depend on AutoScrollPosition, so any scroll needs a full repaint.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(); }
        protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }
    }
}
