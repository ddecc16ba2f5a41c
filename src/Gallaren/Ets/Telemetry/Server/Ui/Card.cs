/*
 * Panel that paints itself as a rounded card, with an optional outline or a blue highlight ring,
 * using DarkTheme.FillRounded for every shape.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui;

/// <summary>
/// Rounded-corner container, filled and outlined through GDI+ so the corners
/// are smooth (WinForms only offers hard rectangles via Region).
/// </summary>
public class Card : Panel
{
    public Card()
    {
        DoubleBuffered = true;
        BackColor = DarkTheme.Window;
        ResizeRedraw = true;
    }

    public float Radius { get; set; } = 12f;

    public Color? BorderColor { get; set; }

    public bool Highlight { get; set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing to the window colour instead of BackColor makes the corners outside the rounded
        // shape match the window behind the card.
        e.Graphics.Clear(DarkTheme.Window);
        var rect = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        if (Highlight)
        {
            // The faint blue halo covers the full bounds with a 3 px larger radius. The card is
            // then shrunk 3 px per side so the halo shows as a ring, and BorderColor is ignored in
            // favour of blue.
            DarkTheme.FillRounded(e.Graphics, rect, Radius + 3, Color.FromArgb(30, DarkTheme.Blue));
            rect = new RectangleF(3.5f, 3.5f, Width - 7, Height - 7);
        }
        DarkTheme.FillRounded(e.Graphics, rect, Radius, DarkTheme.Card, Highlight ? DarkTheme.Blue : BorderColor);
        base.OnPaint(e);
    }
}
