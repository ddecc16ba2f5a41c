/*
 * Thin rounded bar that draws a grey track and, over it, a blue fill proportional to Value from 0
 * to 100.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui;

/// <summary>
/// Slim rounded blue progress bar (the track matches the dialog background).
/// </summary>
public sealed class DarkProgressBar : Control
{
    private int _value;

    public DarkProgressBar()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        BackColor = DarkTheme.Window;
        Height = 8;
    }

    public int Value
    {
        get => _value;
        set
        {
            // Out-of-range values are clamped, so 150 shows as 100 and −5 as 0.
            _value = Math.Max(0, Math.Min(100, value));
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        float radius = Height / 2f;
        DarkTheme.FillRounded(
            e.Graphics,
            new RectangleF(0, 0, Width - 1, Height - 1),
            radius,
            DarkTheme.Secondary);
        float fill = (Width - 1) * _value / 100f;
        // The fill is only drawn once it is at least as wide as the bar's height, which is the
        // corner diameter. With Width 201 and Height 8, Value 50 gives 100 px and is drawn, while
        // Value 3 gives 6 px and leaves only the track.
        if (fill >= Height)
        {
            DarkTheme.FillRounded(
                e.Graphics,
                new RectangleF(0, 0, fill, Height - 1),
                radius,
                DarkTheme.Blue);
        }
    }
}
