/*
 * Draws text with <b> runs in a second font and colour, wrapping word by word. Runs splits the
 * text into measured words, and LayoutRuns packs them into lines and either draws them or only
 * totals their height, so MeasureHeight and OnPaint share one layout for a given width.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui
{
    // simple label supporting <b>bold</b> runs inside its text
    public sealed class RichLabel : Control
    {
        /// <summary>
        /// One measured word: Width excludes any space, and SpaceBefore says whether a space goes
        /// in front of it.
        /// </summary>
        private struct Run { public string Word; public bool Bold; public bool SpaceBefore; public int Width; }

        public bool Centered { get; set; }
        public Font BoldFont { get; set; } = DarkTheme.BodyBold;
        public Color BoldColor { get; set; } = DarkTheme.Text;

        public RichLabel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Font = DarkTheme.Note;
            BackColor = DarkTheme.Card;
            ForeColor = DarkTheme.TextSecondary;
        }

        List<Run> Runs(Graphics g)
        {
            var runs = new List<Run>();
            bool bold = false;
            bool spaceBefore = false;
            // Both <b> and </b> just toggle bold after each segment, so "Press <b>Start</b> now"
            // gives segments "Press ", "Start" and " now", with Start alone bold.
            foreach (string segment in (Text ?? "").Split(new[] { "<b>", "</b>" }, StringSplitOptions.None))
            {
                // A segment's first word gets a space when the segment starts with one or the
                // previous segment ended with one; later words always get one, and the very first
                // run never does.
                bool spaced = spaceBefore || segment.StartsWith(" ");
                spaceBefore = segment.EndsWith(" ");
                foreach (string word in segment.Split(' '))
                {
                    if (word.Length > 0)
                    {
                        Font f = bold ? BoldFont : Font;
                        Size measured = TextRenderer.MeasureText(g, word, f, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
                        runs.Add(new Run { Word = word, Bold = bold, SpaceBefore = spaced && runs.Count > 0, Width = measured.Width });
                    }
                    spaced = true;
                }
                bold = !bold;
            }
            return runs;
        }

        public int MeasureHeight(int width)
        {
            using (Graphics g = CreateGraphics()) return LayoutRuns(g, width, false);
        }

        private int LayoutRuns(Graphics g, int width, bool draw)
        {
            int textHeight = (int)Font.GetHeight(g);
            int lineHeight = (int)(textHeight * 1.35f);
            var line = new List<Run>();
            int y = 0;
            int lineWidth = 0;
            int space = TextRenderer.MeasureText(g, " ", Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;

            Action flush = delegate
            {
                if (draw)
                {
                    int x = Centered ? (width - lineWidth) / 2 : 0;
                    foreach (Run run in line)
                    {
                        if (run.SpaceBefore) x += space;
                        TextRenderer.DrawText(g, run.Word, run.Bold ? BoldFont : Font, new Point(x, y),
                            run.Bold ? BoldColor : ForeColor, TextFormatFlags.NoPadding);
                        x += run.Width;
                    }
                }
                y += lineHeight;
                line.Clear();
                lineWidth = 0;
            };

            foreach (Run run in Runs(g))
            {
                // Greedy wrapping: a run moves to a new line only when the line already holds
                // something, so a word wider than width sits alone and overflows.
                int need = (line.Count > 0 && run.SpaceBefore ? space : 0) + run.Width;
                if (line.Count > 0 && lineWidth + need > width) flush();
                Run placed = run;
                // A leading space is dropped at the start of each line.
                placed.SpaceBefore = run.SpaceBefore && line.Count > 0;
                line.Add(placed);
                lineWidth += (placed.SpaceBefore ? space : 0) + run.Width;
            }
            if (line.Count > 0) flush();
            // Removes the gap after the last line: with textHeight 16 and lineHeight 21, three
            // lines give 63 - 5 = 58. With no runs the result is textHeight minus lineHeight.
            return y - (lineHeight - textHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            LayoutRuns(e.Graphics, Width, true);
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }
    }
}
