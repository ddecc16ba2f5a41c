/*
 * Paints a square button whose rounded frame and two-segment chevron are drawn entirely in
 * OnPaint; Expanded is its only state and decides which way the chevron points.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui
{
    // small chevron button: points down when collapsed, up when expanded
    public sealed class ChevronButton : Control
    {
        public bool Expanded { get; set; }

        public ChevronButton()
        {
            Size = new Size(28, 28);
            BackColor = DarkTheme.Card;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            DarkTheme.FillRounded(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 6,
                DarkTheme.CardBorder, null);

            using (var pen = new Pen(DarkTheme.Text, 2.2f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                float cx = Width / 2f, cy = Height / 2f;
                // The sign of dy flips the V: collapsed on the default 28x28 the points are
                // (10,12), (14,16), (18,12), apex down; expanded swaps the 12s and the 16, apex
                // up.
                float dy = Expanded ? -2f : 2f;
                e.Graphics.DrawLines(pen, new[] {
                    new PointF(cx - 4f, cy - dy),
                    new PointF(cx,      cy + dy),
                    new PointF(cx + 4f, cy - dy)});
            }
        }
    }
}
