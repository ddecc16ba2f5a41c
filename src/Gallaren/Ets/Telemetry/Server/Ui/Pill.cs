/*
 * Status badge whose look changes through Set, which stores the dot and background colours,
 * resizes the control to fit its text and repaints.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui;

/// <summary>
/// Rounded status pill: a coloured dot plus label on a tinted background.
/// </summary>
public sealed class Pill : Control
{
    private Color _dot = DarkTheme.Amber;
    private Color _background = DarkTheme.AmberBg;

    public Pill()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Font = DarkTheme.SmallBold;
        BackColor = DarkTheme.Card;
        Height = 24;
    }

    public void Set(string text, Color color, Color background)
    {
        // Repeated calls with the same values return before measuring or repainting.
        if (text == Text && color == _dot && background == _background)
        {
            return;
        }

        Text = text;
        _dot = color;
        // The label takes the same colour as the dot.
        ForeColor = color;
        _background = background;
        // The extra 36 px is 24 px before the text (10 px margin, 8 px dot, 6 px gap) plus 12 px
        // after it.
        Width = DarkTheme.TextWidth(this, text, Font) + 36;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // A radius of Height / 2 gives semicircular ends. At the default height of 24, the 8 px
        // dot is placed at y 8, which centres it.
        DarkTheme.FillRounded(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Height / 2f, _background);
        DarkTheme.DrawDot(e.Graphics, 10, Height / 2f - 4, 8, _dot);
        TextRenderer.DrawText(
            e.Graphics,
            Text,
            Font,
            new Rectangle(24, 0, Width - 30, Height),
            ForeColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
