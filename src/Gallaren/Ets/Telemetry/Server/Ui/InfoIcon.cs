/*
 * Small help marker that clears to the card colour, paints DarkTheme's circled i in ForeColor over
 * its whole area, and shows the help cursor on hover.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui;

/// <summary>
/// Grey (i) marker with a help cursor on hover.
/// </summary>
public sealed class InfoIcon : Control
{
    public InfoIcon()
    {
        Size = new Size(16, 16);
        BackColor = DarkTheme.Card;
        ForeColor = DarkTheme.TextMuted;
        Cursor = Cursors.Help;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        DarkTheme.DrawInfoIcon(e.Graphics, new RectangleF(0, 0, Width, Height), ForeColor);
    }
}
