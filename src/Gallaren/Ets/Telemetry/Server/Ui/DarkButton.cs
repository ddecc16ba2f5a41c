/*
 * Owner-drawn button that implements IButtonControl, so a form can use it as its accept or cancel
 * button and it can set the form's DialogResult. OnPaint picks fill and text colours from Enabled,
 * Primary and hover state, then draws either centred text or a spinner-and-text group while Busy.
 * SetBusy is the entry point for the busy state: it disables the button and runs a timer that
 * advances the spinner angle and repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui;

/// <summary>
/// Flat rounded button: blue primary or grey secondary, hover feedback,
/// and an inline animated spinner while <see cref="Busy"/>.
/// </summary>
public sealed class DarkButton : Control, IButtonControl
{
    private bool _hover;
    private int _spinnerAngle;
    private Timer _spinner;

    public DarkButton()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        Font = DarkTheme.BodyBold;
        BackColor = DarkTheme.Card;
        Cursor = Cursors.Hand;
        // Selectable lets the button take focus, so Enter and Space reach it. Turning off
        // StandardDoubleClick makes quick successive clicks each raise Click.
        SetStyle(ControlStyles.Selectable, true);
        SetStyle(ControlStyles.StandardDoubleClick, false);
        SetStyle(ControlStyles.SupportsTransparentBackColor, true);
    }

    public bool Primary { get; set; } = true;

    public float Radius { get; set; } = 8f;

    /// <summary>
    /// Setting Busy directly only switches the painting; SetBusy also disables the button and
    /// animates the spinner.
    /// </summary>
    public bool Busy { get; set; }

    /// <summary>
    /// Resizes the button to its text (plus padding) whenever the text or
    /// font changes, like an autosized button.
    /// </summary>
    public bool AutoWidth { get; set; }

    public DialogResult DialogResult { get; set; } = DialogResult.None;

    protected override void OnTextChanged(EventArgs e)
    {
        if (AutoWidth)
        {
            // Adds 10 px on each side of the measured text.
            Width = DarkTheme.TextWidth(this, Text, Font) + 20;
        }

        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        // Reuses the resize and repaint in OnTextChanged, which also raises TextChanged for any
        // handlers.
        OnTextChanged(e);
        base.OnFontChanged(e);
    }

    public void SetBusy(bool busy)
    {
        Busy = busy;
        // While busy the button is disabled, so OnPaint uses the grey disabled fill and draws the
        // spinner in muted text.
        Enabled = !busy;
        Cursor = busy ? Cursors.Default : Cursors.Hand;
        // A second SetBusy(true) keeps the existing timer. Each 40 ms tick moves the arc 20°, so a
        // full turn takes 18 ticks (720 ms).
        if (busy && _spinner == null)
        {
            _spinner = new Timer { Interval = 40 };
            _spinner.Tick += (s, e) =>
            {
                _spinnerAngle = (_spinnerAngle + 20) % 360;
                Invalidate();
            };
            _spinner.Start();
        }
        else if (!busy && _spinner != null)
        {
            _spinner.Dispose();
            _spinner = null;
        }

        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        // A button disposed while busy stops its spinner, which would otherwise keep ticking.
        if (disposing) _spinner?.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Color fill;
        Color fore;
        if (!Enabled)
        {
            fill = DarkTheme.Secondary;
            fore = DarkTheme.TextMuted;
        }
        else if (Primary)
        {
            fill = _hover ? DarkTheme.BlueHover : DarkTheme.Blue;
            fore = Color.White;
        }
        else
        {
            fill = _hover ? DarkTheme.SecondaryHover : DarkTheme.Secondary;
            fore = DarkTheme.Text;
        }

        // Nothing is cleared first, so the corners outside the rounded fill show the background
        // painted from BackColor, which defaults to the card colour.
        DarkTheme.FillRounded(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Radius, fill);

        var textRect = new Rectangle(0, 0, Width, Height);
        if (Busy)
        {
            // Draw spinner + text centred as a group, with the text at its
            // natural width so it is never centred past the button edge.
            int spin = 14;
            int textWidth = TextRenderer.MeasureText(
                e.Graphics, Text, Font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding).Width;
            // Centres the spinner, an 8 px gap and the text as one group. With Width 120 and text
            // 60 px wide, groupX = (120 − 60 − 14 − 8) / 2 = 19, so the arc spans 19–33 and the
            // text starts at 41.
            int groupX = (Width - textWidth - spin - 8) / 2;
            using (var pen = new Pen(fore, 2.2f) { StartCap = LineCap.Round })
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // A 270° sweep leaves a 90° gap, and its position rotates with _spinnerAngle.
                e.Graphics.DrawArc(pen, groupX, (Height - spin) / 2, spin, spin, _spinnerAngle, 270);
            }

            // The text box is 4 px wider than measured, because this draw call does not use
            // NoPadding.
            textRect = new Rectangle(groupX + spin + 8, 0, textWidth + 4, Height);
            TextRenderer.DrawText(
                e.Graphics, Text, Font, textRect, fore,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
        else
        {
            TextRenderer.DrawText(
                e.Graphics,
                Text,
                Font,
                textRect,
                fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
        {
            // Enter and Space click the focused button through the same path as a mouse click,
            // including the DialogResult handling.
            OnClick(EventArgs.Empty);
        }
        base.OnKeyDown(e);
    }

    protected override void OnClick(EventArgs e)
    {
        if (DialogResult != DialogResult.None)
        {
            // The button must sit on a form whenever DialogResult is set; assigning the form's
            // DialogResult is what closes a modal dialog.
            FindForm().DialogResult = DialogResult;
        }
        base.OnClick(e);
    }

    public void NotifyDefault(bool value)
    {
    }

    public void PerformClick()
    {
        // A disabled button, including one that is busy, ignores clicks passed on from the form's
        // accept or cancel keys.
        if (Enabled)
        {
            OnClick(EventArgs.Empty);
        }
    }
}
