/*
 * Paints its text one character at a time with a fixed 4px gap, centring the whole span
 * horizontally and each character vertically within Height.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui
{
    // single-line monospace label, kept centered even if the text is wider than the label
    public sealed class CodeLabel : Control
    {
        public CodeLabel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Font = DarkTheme.Code;
            BackColor = DarkTheme.Card;
            ForeColor = Color.White;
            Height = 32;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            string text = Text ?? "";
            var widths = new int[text.Length];
            int total = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // measured per character, drawn with 4px spacing between characters
                widths[i] = TextRenderer.MeasureText(e.Graphics, text[i].ToString(), Font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width;
                // The gap is added only between characters: six 12px characters span 6×12 + 5×4 =
                // 92px.
                total += widths[i] + (i < text.Length - 1 ? 4 : 0);
            }

            // On a 200px label that starts at x = 54; a span wider than the label gives a negative
            // start, so both ends are clipped equally. Empty text draws nothing.
            int x = (Width - total) / 2;
            for (int i = 0; i < text.Length; i++)
            {
                TextRenderer.DrawText(e.Graphics, text[i].ToString(), Font, new Rectangle(x, 0, widths[i] + 2, Height),
                    ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += widths[i] + 4;
            }
        }

        protected override void OnTextChanged(System.EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }
    }
}
