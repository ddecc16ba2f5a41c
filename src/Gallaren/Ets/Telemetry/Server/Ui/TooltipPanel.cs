/*
 * Shows a fixed-width shadowed bubble beside an anchor control inside the anchor's form. Show sets
 * plain or linked text, then Place sizes and positions the panel, snapshots the form behind it and
 * makes it visible. Mouse-leave from the bubble or its text, or a caller's HideFrom, goes through
 * HideIfAway, which hides it after a delay unless the cursor is over the bubble or the current
 * anchor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui
{
    // shadowed bubble that hangs below (or above) an anchor control
    public sealed class TooltipPanel : Panel
    {
        private Control _anchor;
        private Bitmap _backdrop; // what is behind the bubble, drawn under its shadow
        private const int BubbleWidth = 300;
        /// <summary>
        /// Margin on every side for the shadow; the panel is the bubble plus this margin.
        /// </summary>
        private const int Shadow = 10;

        public TooltipPanel()
        {
            Visible = false;
            Width = BubbleWidth + Shadow * 2;
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = DarkTheme.Tooltip;
            _text.Font = DarkTheme.Small;
            _text.ForeColor = DarkTheme.Text;
            _text.AutoSize = false;
            _text.Location = new Point(22, 20);
            _text.Width = BubbleWidth - 24;
            // links carry the url as LinkData
            _text.LinkClicked += (s, e) => { if (LinkClicked != null) LinkClicked((string)e.Link.LinkData); };
            _text.MouseLeave += (s, e) => HideIfAway();
            Controls.Add(_text);
            MouseLeave += (s, e) => HideIfAway();
        }

        private readonly LinkText _text = new LinkText();

        public event Action<string> LinkClicked; // url of the clicked link

        public void Show(Control anchor, string text)
        {
            _text.Text = text;
            _text.LinkArea = new LinkArea(0, 0);
            Place(anchor);
        }

        public void Show(Control anchor, string template, string linkText, string url)
        {
            _text.SetWithLink(template, linkText);
            // Every link gets the url, which the text's LinkClicked handler passes on.
            foreach (LinkLabel.Link link in _text.Links) link.LinkData = url;
            Place(anchor);
        }

        private void Place(Control anchor)
        {
            _anchor = anchor;
            Visible = false; // never capture itself
            using (Graphics g = CreateGraphics())
                _text.Height = TextRenderer.MeasureText(g, _text.Text, _text.Font, new Size(_text.Width, 0), TextFormatFlags.WordBreak).Height + 4;
            int bodyHeight = _text.Height + 20;
            Height = bodyHeight + Shadow * 2;
            Form form = anchor.FindForm();
            Point p = form.PointToClient(anchor.PointToScreen(new Point(0, anchor.Height + 6)));
            // Centres the 300px bubble on the anchor's left edge, kept 8px inside the form: with
            // client width 600 and p.X 500, 350 is cut to 292. On a form narrower than 316 the 8
            // wins.
            int x = Math.Max(8, Math.Min(p.X - 150, form.ClientSize.Width - BubbleWidth - 8));
            // When the bubble would run past the form's bottom it goes above instead; that y works
            // out to the anchor's top minus bodyHeight minus 6, the same 6px gap.
            int y = p.Y + bodyHeight > form.ClientSize.Height ? p.Y - anchor.Height - bodyHeight - 12 : p.Y;
            Location = new Point(x - Shadow, Math.Max(0, y - Shadow));
            CaptureBackdrop(form);
            BringToFront();
            Visible = true;
        }

        private void CaptureBackdrop(Form form)
        {
            if (_backdrop != null) _backdrop.Dispose();
            Point origin = form.PointToScreen(Point.Empty);
            using (var full = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(full, new Rectangle(Point.Empty, form.Size));
                // The panel's position is relative to the form's client area, while the bitmap
                // covers the whole window with frame and title bar, so the client origin's offset
                // within the window is added.
                var area = new Rectangle(Left + origin.X - form.Left, Top + origin.Y - form.Top, Width, Height);
                // Intersecting with the bitmap bounds crops only the part of the panel that lies
                // over the form.
                _backdrop = full.Clone(Rectangle.Intersect(area, new Rectangle(Point.Empty, full.Size)), full.PixelFormat);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _backdrop != null) _backdrop.Dispose();
            base.Dispose(disposing);
        }

        private void HideIfAway()
        {
            // delayed so hovering between the anchor and the tooltip keeps it visible
            var timer = new Timer { Interval = 150 };
            timer.Tick += (s, e) =>
            {
                timer.Dispose();
                if (!Visible) return;
                bool overBubble = ClientRectangle.Contains(PointToClient(Cursor.Position));
                bool overAnchor = _anchor != null && !_anchor.IsDisposed &&
                                  _anchor.ClientRectangle.Contains(_anchor.PointToClient(Cursor.Position));
                if (!overBubble && !overAnchor) { Visible = false; _anchor = null; }
            };
            timer.Start();
        }

        public void HideFrom(Control anchor)
        {
            // A null anchor hides at once; an anchor other than the current one is ignored, so
            // leaving an old control cannot hide a bubble shown for another.
            if (anchor == null) { Visible = false; _anchor = null; return; }
            if (_anchor == anchor) HideIfAway();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(DarkTheme.Window);
            if (_backdrop != null) g.DrawImageUnscaled(_backdrop, 0, 0);
            float right = Width - Shadow - 1;
            var box = new RectangleF(Shadow + 0.5f, Shadow + 0.5f, right - Shadow, Height - Shadow * 2 - 1);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(Color.FromArgb(7, Color.Black)))
            {
                // Ten layers of alpha 7, inflated from 10 down to 1px, overlap so a point d px
                // outside the box lies under 11 - d layers: about 3% darkening at the outer edge
                // and about 24% next to the box.
                for (int spread = Shadow; spread > 0; spread--)
                {
                    var halo = RectangleF.Inflate(box, spread, spread);
                    halo.Offset(0, 2f); // faint downward cast
                    using (var path = DarkTheme.RoundedRect(halo, 8 + spread))
                        g.FillPath(brush, path);
                }
            }
            DarkTheme.FillRounded(g, box, 8, DarkTheme.Tooltip, DarkTheme.TooltipBorder);
        }
    }
}
