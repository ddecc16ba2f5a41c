/*
 * Shows a device-pairing card whose layout follows PairingSessionService.State. Without a code it
 * shows a phone icon, a title, a description and a Generate button, with an error box when the
 * state is Error. With a code it shows numbered steps, a QR box, the formatted code and a Cancel
 * button. Render is the single layout pass, run on resize, after ApplyTexts and on each
 * StateChanged marshalled to the UI thread. It stores the positions that OnPaint uses to draw the
 * QR box, the error box or the icon. The QR bitmap and its blurred copy are rebuilt only when the
 * shown state changes, and Tick refreshes just the countdown.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using QRCoder;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Services;

namespace Gallaren.Ets.Telemetry.Server.Ui
{
    /// <summary>
    /// Vinculación con la app: pantalla inicial (botón Generar) y, al generar su sesión,
    /// el mismo panel pasa a mostrar el QR y la cuenta atrás.
    /// </summary>
    public sealed class LinkDevicePanel : Card
    {
        private const int Pad = 16;
        private const int QrInset = 12;     // hueco blanco entre el cuadro y el QR
        private const int QrMax = 230;      // tope aproximado del tamaño del QR
        private const int QrMinScale = 2;   // píxeles por módulo mínimos para un escaneado fiable

        private readonly PairingSessionService _pairing;

        private readonly Label _title = new Label { AutoSize = true, Font = DarkTheme.PanelTitle,
            ForeColor = Color.White, BackColor = Color.Transparent };
        private readonly Label _countdown = new Label { AutoSize = true, Font = DarkTheme.Body,
            ForeColor = DarkTheme.TextMuted, BackColor = Color.Transparent };
        private readonly RichLabel _description = new RichLabel { Centered = true };
        /// <summary>
        /// Three step labels; ApplyTexts numbers them 1 to 3.
        /// </summary>
        private readonly RichLabel[] _steps = { new RichLabel(), new RichLabel(), new RichLabel() };
        /// <summary>
        /// Laid out narrower than the error box so the warning icon drawn by PaintErrorBox fits on
        /// its left.
        /// </summary>
        private readonly RichLabel _errorText = new RichLabel { Font = DarkTheme.Small,
            ForeColor = DarkTheme.Text, BoldFont = DarkTheme.SmallBold, BackColor = DarkTheme.RedBg };
        private readonly DarkButton _generate = new DarkButton { Height = 40, Radius = 10 };
        private readonly DarkButton _cancel = new DarkButton { Height = 32, Primary = false,
            Font = DarkTheme.SmallBold };
        /// <summary>
        /// Shown only when the state is Expired, centred over the blurred QR.
        /// </summary>
        private readonly DarkButton _renew = new DarkButton { Height = 34, Width = 150, Visible = false,
            BackColor = Color.Transparent };
        private readonly Label _expiredLabel = new Label { AutoSize = true, Font = DarkTheme.BodyBold,
            ForeColor = Color.White, BackColor = Color.Transparent, Visible = false };
        private readonly Label _codeHint = new Label { Font = DarkTheme.Small, ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter, Height = 18 };
        private readonly CodeLabel _code = new CodeLabel();

        private Bitmap _qr, _qrBlurred;   // el QR en nítido y difuminado; se renderiza una vez por sesión
        /// <summary>
        /// Set by Render and read by OnPaint to place the phone icon and the QR box.
        /// </summary>
        private int _iconTop, _qrTop;
        /// <summary>
        /// Set only when Render lays out an Error state.
        /// </summary>
        private Rectangle _errorBox;
        /// <summary>
        /// -1 matches no state, so the first Render treats whatever state it finds as new.
        /// </summary>
        private PairingState _shown = (PairingState)(-1);
        // La caja acompaña al QR más el margen blanco
        private int QrBox { get { return (_qr != null ? _qr.Width : 166) + 24; } }

        public LinkDevicePanel(PairingSessionService pairing)
        {
            _pairing = pairing;
            Padding = new Padding(Pad);

            _generate.Click += (s, e) => Generate();
            _renew.Click += (s, e) => Generate();   // código nuevo tras caducar, sin otro botón
            // Cancel only tells the service; the panel changes through StateChanged like any other
            // transition.
            _cancel.Click += (s, e) => _pairing.Cancel();

            Controls.AddRange(new Control[] { _title, _countdown, _description,
                _errorText, _generate, _cancel, _renew, _expiredLabel, _codeHint, _code });
            foreach (var label in _steps) Controls.Add(label);

            // El aviso puede llegar desde otro subproceso; la UI se reconstruye en el suyo
            _pairing.StateChanged += () =>
            {
                // Notifications that arrive before the handle exists are skipped; the next Render
                // from OnResize or ApplyTexts reads the current state anyway.
                if (IsHandleCreated) BeginInvoke((Action)Render);
            };
            // Sets the texts and does the first layout.
            ApplyTexts();
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Render(); }

        /// <summary>
        /// An async void method lets a click handler start the request; progress reaches the panel
        /// only through StateChanged, including the Generating state.
        /// </summary>
        private async void Generate() { await _pairing.GenerateAsync(); }

        public void ApplyTexts()
        {
            _title.Text = L.Get("link.title");
            _description.Text = L.Get("link.description");
            for (int i = 0; i < _steps.Length; i++)
                _steps[i].Text = (i + 1) + ". " + L.Get("link.step" + (i + 1));
            _errorText.Text = L.Get("link.error_cloud");
            _cancel.Text = L.Get("link.cancel");
            _renew.Text = L.Get("link.show_new_code");
            _expiredLabel.Text = L.Get("link.code_expired");
            _codeHint.Text = L.Get("link.no_camera");
            // Resetting _shown makes the following Render treat the state as new, so the QR and
            // the code label are rebuilt along with the texts.
            _shown = (PairingState)(-1);
            Render();
        }

        /// <summary>Actualiza solo el texto de la cuenta atrás.</summary>
        public void Tick()
        {
            if (_pairing.State == PairingState.Active)
            {
                var left = _pairing.Remaining;
                // Minutes come from the whole remaining span, so 4 minutes and 5 seconds show as
                // "4:05".
                _countdown.Text = string.Format("{0}:{1:00}", (int)left.TotalMinutes, left.Seconds);
                // Right-aligned to the panel padding, level with the title.
                _countdown.Location = new Point(Width - Pad - _countdown.Width, _title.Top + 1);
            }
        }

        private void Render()
        {
            var state = _pairing.State;
            // True on the first Render after any state change, and false on resize-only passes.
            bool regenerated = state != _shown;
            _shown = state;
            SuspendLayout();

            int cw = Width - Pad * 2;
            // Active and Expired are the states with a code; every visibility flag below follows
            // from this and the exact state.
            bool code = state == PairingState.Active || state == PairingState.Expired;
            Highlight = !code;
            _description.Visible = !code;
            _generate.Visible = !code;
            _errorText.Visible = state == PairingState.Error;
            _countdown.Visible = state == PairingState.Active;
            _cancel.Visible = code;
            _codeHint.Visible = state == PairingState.Active;
            _code.Visible = state == PairingState.Active;
            _renew.Visible = state == PairingState.Expired;
            _expiredLabel.Visible = state == PairingState.Expired;
            foreach (var label in _steps) label.Visible = code;

            if (code)
            {
                var session = _pairing.Current;
                // On a state change with a session, the old bitmaps are disposed and the QR
                // rendered again. An Expired state seen first is blurred at once. With no session,
                // an existing sharp QR is blurred only if no blurred copy exists yet.
                if (regenerated && session != null)
                {
                    if (_qr != null) _qr.Dispose();
                    if (_qrBlurred != null) _qrBlurred.Dispose();
                    _qr = RenderQrBitmap(session.QrPayload);
                    _qrBlurred = state == PairingState.Expired ? Blur(_qr) : null;  // una sola vez
                    // The code is split after its third character, so "ABC123" shows as "ABC-123".
                    _code.Text = session.Code.Substring(0, 3) + "-" + session.Code.Substring(3);
                }
                else if (regenerated && state == PairingState.Expired && _qr != null && _qrBlurred == null)
                    _qrBlurred = Blur(_qr);

                _title.Font = DarkTheme.Title;
                _title.Location = new Point(Pad, Pad - 2);
                // Each step is measured at the content width and stacked 2 px below the previous
                // one.
                int y = _title.Bottom + 10;
                foreach (var label in _steps)
                {
                    label.Font = DarkTheme.Note;
                    label.Centered = false;
                    label.Bounds = new Rectangle(Pad, y, cw, label.MeasureHeight(cw));
                    y = label.Bottom + 2;
                }

                // The QR box starts 8 px under the steps, and the hint and the code follow 10 px
                // below the box.
                _qrTop = y + 8;
                y = _qrTop + QrBox + 10;
                _codeHint.Bounds = new Rectangle(Pad, y, cw, 18);
                _code.Bounds = new Rectangle(Pad, y + 20, cw, 32);
                // Cancel is pinned to the bottom padding rather than following the content.
                _cancel.Bounds = new Rectangle(Pad, Height - Pad - 32, cw, 32);
                // The expired label and the renew button are centred horizontally and placed
                // around the vertical middle of the QR box.
                _expiredLabel.Location = new Point((Width - _expiredLabel.Width) / 2, _qrTop + QrBox / 2 - 30);
                _renew.Location = new Point((Width - _renew.Width) / 2, _qrTop + QrBox / 2 - 2);
                // Called so the countdown is filled and positioned right after layout.
                Tick();
            }
            else
            {
                _title.Font = DarkTheme.PanelTitle;
                _description.Font = DarkTheme.Note;
                int descHeight = _description.MeasureHeight(cw);
                // Inner width of the error text: a 10 px margin, 16 px for the icon, an 8 px gap
                // and a 10 px right margin, which is why the text starts at Pad + 34.
                int contentWidth = cw - 10 - 16 - 8 - 10;
                int errHeight = state == PairingState.Error
                    ? _errorText.MeasureHeight(contentWidth) + 16 : 0;
                // The block is centred vertically. With Height 500, a 20 px title, a 40 px
                // description and no error, total = 68 + 20 + 14 + 40 + 14 + 40 = 196, so the icon
                // sits at y 152 and the title at 220.
                int total = 68 + _title.Height + 14 + descHeight + 14 + _generate.Height
                    + (errHeight > 0 ? errHeight + 14 : 0);
                int y = (Height - total) / 2;
                _iconTop = y;
                y += 68;
                _title.Location = new Point((Width - _title.Width) / 2, y);
                y += _title.Height + 14;
                _description.Bounds = new Rectangle(Pad, y, cw, descHeight);
                y += descHeight + 14;
                if (errHeight > 0)
                {
                    _errorBox = new Rectangle(Pad, y, cw, errHeight);
                    _errorText.Bounds = new Rectangle(Pad + 34, y + 8, contentWidth, errHeight - 16);
                    y += errHeight + 14;
                }
                _generate.Bounds = new Rectangle(Pad, y, cw, 40);
                // One button serves three states: retry after Error, busy while Generating, and
                // generate otherwise.
                _generate.Text = L.Get(state == PairingState.Error ? "link.try_again"
                    : state == PairingState.Generating ? "link.generating" : "link.generate");
                _generate.SetBusy(state == PairingState.Generating);
            }
            ResumeLayout();
            // Invalidate is needed because the QR box, the error box and the icon are painted, not
            // child controls.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            var state = _pairing.State;
            if (state == PairingState.Active || state == PairingState.Expired)
            {
                // Caducado: mismo cuadro con el QR difuminado y translúcido
                float x = (Width - QrBox) / 2f;
                // A QrBox-sized square, centred horizontally at the _qrTop stored by Render.
                var box = new RectangleF(x, _qrTop, QrBox, QrBox);
                if (state == PairingState.Expired)
                {
                    using (var matrix = new ImageAttributes())
                    {
                        // Matrix33 scales the alpha channel, drawing the blurred image at 35%
                        // opacity.
                        matrix.SetColorMatrix(new ColorMatrix { Matrix33 = 0.35f });
                        using (var path = DarkTheme.RoundedRect(box, 10f))
                        {
                            // The clip keeps the veil and the blurred image inside the rounded
                            // corners.
                            g.SetClip(path);
                            using (var veil = new SolidBrush(Color.FromArgb(90, Color.White)))
                                g.FillPath(veil, path);
                            // The blurred copy is stretched into the inner square, inset by
                            // QrInset on each side.
                            if (_qrBlurred != null)
                                g.DrawImage(_qrBlurred, new Rectangle((int)x + QrInset, _qrTop + QrInset,
                                        QrBox - 24, QrBox - 24), 0, 0, _qrBlurred.Width,
                                    _qrBlurred.Height, GraphicsUnit.Pixel, matrix);
                            g.ResetClip();
                        }
                    }
                }
                else
                {
                    DarkTheme.FillRounded(g, box, 10, Color.White);
                    // The sharp QR is drawn at its native pixel size; QrBox is derived from that
                    // width, so it fits the box with QrInset to spare.
                    if (_qr != null) g.DrawImage(_qr, (int)x + QrInset, _qrTop + QrInset);
                }
                // Returning here keeps the phone icon off screen while a code is shown.
                return;
            }
            else if (state == PairingState.Error)
            {
                // An Error state draws its box and then falls through to draw the icon as well.
                PaintErrorBox(g);
            }

            // Icono de teléfono a escala 2,25, centrado en el panel
            const float u = 2.25f;
            // The icon is centred horizontally and starts at the _iconTop that Render reserved 68
            // px for.
            float ix = (Width - 54) / 2f;
            float iy = _iconTop;
            using (var pen = new Pen(DarkTheme.Teal, 1.6f * u))
            {
                pen.StartCap = pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // The phone outline is 10 × 20 units, or 22.5 × 45 px at this scale, with 2-unit
                // corner radii.
                using (var screen = DarkTheme.RoundedRect(
                    new RectangleF(ix + 7 * u, iy + 2 * u, 10 * u, 20 * u), 2 * u))
                    g.DrawPath(pen, screen);
                // A short horizontal stroke near the bottom of the phone outline.
                g.DrawLine(pen, ix + 11 * u, iy + 18 * u, ix + 13 * u, iy + 18 * u);
            }
        }

        private void PaintErrorBox(Graphics g)
        {
            // The box is inset by half a pixel, so its outline lands on whole pixels inside
            // _errorBox.
            DarkTheme.FillRounded(g, new RectangleF(_errorBox.X + 0.5f, _errorBox.Y + 0.5f,
                _errorBox.Width - 1, _errorBox.Height - 1), 8, DarkTheme.RedBg, DarkTheme.Red);
            using (var pen = new Pen(DarkTheme.Red, 2f))
            {
                // Triángulo con punto de exclamación, a la izquierda
                pen.LineJoin = LineJoin.Round;
                pen.StartCap = pen.EndCap = LineCap.Round;
                // The triangle is about 14 px wide in the left margin of the box, clear of the
                // text that starts 34 px in.
                float x = _errorBox.X + 10, y = _errorBox.Y + 9;
                g.DrawPolygon(pen, new[] { new PointF(x + 8, y + 2), new PointF(x + 15, y + 14),
                    new PointF(x + 1, y + 14) });
                // El punto es un trazo muy corto
                g.DrawLine(pen, x + 8, y + 7, x + 8, y + 10);
                g.DrawLine(pen, x + 8, y + 12.5f, x + 8, y + 12.6f);
            }
        }

        private static Bitmap RenderQrBitmap(string payload)
        {
            // Uses error-correction level M. Pixels per module are chosen so the image stays near
            // QrMax: a 41-module matrix gets 230 / 41 = 5, and large matrices are raised to at
            // least 2.
            using (var generator = new QRCodeGenerator())
            using (var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M))
            using (var qr = new PngByteQRCode(data))
            using (var stream = new MemoryStream(qr.GetGraphic(
                Math.Max(QrMinScale, QrMax / data.ModuleMatrix.Count), true)))
                return new Bitmap(stream);
        }

        // Se encoge a miniatura y se amplía de vuelta con interpolación suave;
        // al dibujarse el cuadro entero ya es solo niebla.
        private static Bitmap Blur(Bitmap source)
        {
            // The thumbnail is an eighth of the width but at least 8 px: a 240 px QR shrinks to 30
            // px and is scaled back to 240 px.
            int tiny = Math.Max(8, source.Width / 8);
            using (var small = new Bitmap(tiny, tiny))
            {
                using (var g = Graphics.FromImage(small))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(source, 0, 0, tiny, tiny);
                }
                var result = new Bitmap(source.Width, source.Height);
                using (var g = Graphics.FromImage(result))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(small, 0, 0, source.Width, source.Height);
                }
                return result;
            }
        }
    }
}
