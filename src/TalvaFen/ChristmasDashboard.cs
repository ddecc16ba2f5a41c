/*
 * Draws a borderless telemetry window over a 1200×400 background image embedded in the assembly,
 * and clips the window to that image's opaque pixels. A 250 ms timer awaits the injected feed,
 * keeps the returned JObject and repaints. OnPaint scales a fixed 1200×400 design space to the
 * client size and reads each value by JSON path, falling back to a dash. The mouse handlers share
 * the resizing and dragging flags and the start points: a press near an edge resizes, a press
 * elsewhere drags, and release or loss of capture after a resize saves the size. The driver photo
 * is stored under a file name hashed from the identity and is reloaded when that identity changes.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace TalvaFen {
    internal sealed class ChristmasDashboard : Form {
        private readonly Func<Task<JObject>> read;
        private readonly Func<string> driver;
        /// <summary>
        /// Polling interval. Ticks that arrive while a read is still pending are dropped by the
        /// busy check in RefreshData.
        /// </summary>
        private readonly Timer clock = new Timer { Interval = 250 };
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// Latest telemetry snapshot. It is null before the first reply and after a failed read, so
        /// the helpers return false, zero or their fallback and most fields show a dash.
        /// </summary>
        private JObject data;
        /// <summary>
        /// busy prevents overlapping reads. closing stops a reply that arrives late from touching
        /// the form after FormClosed. moved tells that the last drag moved the window.
        /// </summary>
        private bool busy, closing, dragging, resizing, moved;
        /// <summary>
        /// Client point where a move drag began. It is kept under the pointer while dragging.
        /// </summary>
        private Point drag;
        private Point resizeStart;
        /// <summary>
        /// Resizing works from these press-time values, not step by step: the screen pointer
        /// position and the window bounds at mouse down.
        /// </summary>
        private Rectangle resizeStartBounds;
        private int resizeEdge;
        /// <summary>
        /// Bit flags that combine for corners, e.g. EdgeLeft|EdgeTop is 5.
        /// </summary>
        private const int EdgeLeft = 1, EdgeRight = 2, EdgeTop = 4, EdgeBottom = 8;
        private const int DefaultWidth = 600, DefaultHeight = 200;
        /// <summary>
        /// Lower size limits. FreeSize lowers them further when the screen's working area is
        /// smaller.
        /// </summary>
        private const int MinPanelWidth = 180, MinPanelHeight = 60;
        private Image portrait;
        private string SizePath => Path.Combine(ClientStore.DataDir, "dash-natal-size.txt");
        private Bitmap landscape;
        /// <summary>
        /// One alpha byte per art pixel, row-major, indexed y*1200+x. Shape samples it.
        /// </summary>
        private byte[] alpha;
        /// <summary>
        /// Path of the photo currently loaded. LoadPhoto skips the reload while it matches, and
        /// setting it to null forces a reload.
        /// </summary>
        private string photoKey;
        private static readonly Color Gold = Color.FromArgb(255, 215, 135), Ice = Color.FromArgb(172, 221, 244);
        private static readonly System.Globalization.CultureInfo Pt = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Design space. All drawing coordinates and click hit tests are in these units.
        /// </summary>
        private const float W = 1200, H = 400;

        internal ChristmasDashboard(Func<Task<JObject>> feed, Func<string> identity) {
            read = feed;
            driver = identity;
            Text = "TaldeTec Dash Natal";
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Color.FromArgb(5, 18, 30);
            TopMost = true;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(16, 40);
            // persist is false so that applying the saved size at startup does not write it back.
            ApplySize(LoadSize(), persist: false);
            using (Stream s = typeof(ChristmasDashboard).Assembly.GetManifestResourceStream("TaldeTec.DashNatal.Base.png")) {
                if (s == null) throw new InvalidOperationException("Arte da Dash Natal não encontrada.");
                using (Image src = Image.FromStream(s)) landscape = new Bitmap(src);
            }
            // The alpha indexing and Shape hard-code 1200×400, so art of any other size is
            // rejected.
            if (landscape.Width != 1200 || landscape.Height != 400) throw new InvalidOperationException("Dimensões inesperadas da arte.");
            alpha = new byte[1200 * 400];
            // The alpha channel is copied once, so Shape can rebuild the region on each resize
            // without reading the bitmap.
            for (int y = 0; y < 400; y++) for (int x = 0; x < 1200; x++) alpha[y * 1200 + x] = landscape.GetPixel(x, y).A;

            menu.Items.Add("Selecionar foto do motorista...", null, (s, e) => ChoosePhoto());
            // Deletes the current identity's photo file and clears photoKey, so LoadPhoto checks
            // again, finds no file and drops the portrait. Errors are shown to the user.
            menu.Items.Add("Remover foto", null, (s, e) => { try { File.Delete(PhotoPath()); photoKey = null; LoadPhoto(); } catch (Exception ex) { MessageBox.Show(this, ex.Message); } });
            menu.Items.Add("Restaurar tamanho original", null, (s, e) => ApplySize(new Size(DefaultWidth, DefaultHeight)));
            menu.Items.Add("Sempre no topo", null, (s, e) => TopMost = !TopMost);
            menu.Items.Add("Fechar Dash Natal", null, (s, e) => Close());
            ContextMenuStrip = menu;

            // Exceptions from the feed are caught inside RefreshData, so this async handler does
            // not throw.
            clock.Tick += async (s, e) => await RefreshData();
            // Polling and the first photo load wait until the window has been shown.
            Shown += (s, e) => { LoadPhoto(); clock.Start(); };
            // closing is set first, so a RefreshData continuation that is still pending skips its
            // update after these objects are disposed.
            FormClosed += (s, e) => { closing = true; clock.Stop(); clock.Dispose(); portrait?.Dispose(); landscape?.Dispose(); menu.Dispose(); };
            // Every size change rebuilds the clip region for the new client size.
            Resize += (s, e) => Shape();
            Shape();
        }
        protected override bool ShowWithoutActivation { get { return true; } }

        /// <summary>
        /// Reads "w,h" from the size file. If that fails, it reads a width-only file and derives
        /// the height as a third of the width (900 gives 900×300). Otherwise it returns 600×200.
        /// Read and parse errors fall through to the next option without a message.
        /// </summary>
        private Size LoadSize() {
            try {
                var parts = File.ReadAllText(SizePath).Trim().Split(',');
                int w, h;
                if (parts.Length == 2 && int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h) && w > 0 && h > 0)
                    return new Size(w, h);
            }
            catch { }
            try {
                int oldWidth;
                if (int.TryParse(File.ReadAllText(Path.Combine(ClientStore.DataDir, "dash-natal-width.txt")), out oldWidth)
                    && oldWidth > 0)
                    return new Size(oldWidth, Math.Max(1, oldWidth / 3));
            }
            catch { }
            return new Size(DefaultWidth, DefaultHeight);
        }
        /// <summary>
        /// Writes the client size as invariant "w,h", the format LoadSize parses. Failures are
        /// ignored.
        /// </summary>
        private void SaveSize() {
            try {
                ClientStore.Ensure();
                File.WriteAllText(SizePath,
                    ClientSize.Width.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                    + ClientSize.Height.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch { }
        }
        /// <summary>
        /// Clamps each dimension to [min(minimum, available), available], with available at least
        /// 1. On a 1920×1040 area, 100×500 becomes 180×500 and 3000×60 becomes 1920×60. If only 150
        /// pixels of width are available, the result is 150 wide.
        /// </summary>
        private static Size FreeSize(Size requested, int availableWidth, int availableHeight) {
            int maxW = Math.Max(1, availableWidth), maxH = Math.Max(1, availableHeight);
            return new Size(Math.Max(Math.Min(MinPanelWidth, maxW), Math.Min(maxW, requested.Width)),
                Math.Max(Math.Min(MinPanelHeight, maxH), Math.Min(maxH, requested.Height)));
        }
        private void ApplySize(Size requested, bool persist = true) {
            // Uses the working area of the screen the form is on. Assigning only when the size
            // differs avoids a needless Resize and region rebuild.
            Rectangle area = Screen.FromControl(this).WorkingArea;
            var size = FreeSize(requested, area.Width, area.Height);
            if (ClientSize != size) ClientSize = size;
            if (persist) SaveSize();
        }
        /// <summary>
        /// Hit zones are proportional to the client size, so they scale with the window. Corners
        /// are tested first with wide zones: 9% from a side within the top 29% or bottom 26%. Then
        /// come thin side strips of 3.5%, then the top 18% and bottom 10%. At 600×200, point
        /// (20,30) gives 0.033 and 0.15, which is left|top. Point (300,190) gives y 0.95, which is
        /// bottom. 0 means the press drags.
        /// </summary>
        private int ResizeEdge(Point position) {
            float relativeX = (float)position.X / Math.Max(1, ClientSize.Width);
            float relativeY = (float)position.Y / Math.Max(1, ClientSize.Height);
            bool topRows = relativeY <= 0.29f, bottomRows = relativeY >= 0.74f;
            if (relativeX <= 0.09f && topRows) return EdgeLeft | EdgeTop;
            if (relativeX >= 0.91f && topRows) return EdgeRight | EdgeTop;
            if (relativeX <= 0.09f && bottomRows) return EdgeLeft | EdgeBottom;
            if (relativeX >= 0.91f && bottomRows) return EdgeRight | EdgeBottom;
            if (relativeX <= 0.035f) return EdgeLeft;
            if (relativeX >= 0.965f) return EdgeRight;
            if (relativeY <= 0.18f) return EdgeTop;
            if (relativeY >= 0.90f) return EdgeBottom;
            return 0;
        }
        /// <summary>
        /// Left and top edges subtract the delta, so moving the pointer left widens the window.
        /// After clamping, the opposite edge is anchored. Example: start (100,100,600,200), edge
        /// Left, dx +500 gives w 100, clamped to 180, and left = 700-180 = 520, so the right edge
        /// stays at 700.
        /// </summary>
        private static Rectangle ResizeBounds(Rectangle start, int edge, int dx, int dy, int maxW, int maxH) {
            int w = start.Width, h = start.Height;
            if ((edge & EdgeLeft) != 0) w -= dx; else if ((edge & EdgeRight) != 0) w += dx;
            if ((edge & EdgeTop) != 0) h -= dy; else if ((edge & EdgeBottom) != 0) h += dy;
            Size s = FreeSize(new Size(w, h), maxW, maxH);
            int left = (edge & EdgeLeft) != 0 ? start.Right - s.Width : start.Left;
            int top = (edge & EdgeTop) != 0 ? start.Bottom - s.Height : start.Top;
            return new Rectangle(left, top, s.Width, s.Height);
        }
        private static Cursor EdgeCursor(int edge) {
            // Corner pairs get diagonal cursors. A single side bit gets a horizontal or vertical
            // one.
            if (edge == (EdgeLeft | EdgeTop) || edge == (EdgeRight | EdgeBottom)) return Cursors.SizeNWSE;
            if (edge == (EdgeRight | EdgeTop) || edge == (EdgeLeft | EdgeBottom)) return Cursors.SizeNESW;
            if ((edge & (EdgeLeft | EdgeRight)) != 0) return Cursors.SizeWE;
            if ((edge & (EdgeTop | EdgeBottom)) != 0) return Cursors.SizeNS;
            return Cursors.Default;
        }

        // Clip the window to the opaque pixels of the art.
        private void Shape() {
            // Resize fires from ApplySize in the constructor before alpha is filled, so Shape
            // returns early then.
            if (alpha == null || ClientSize.Width < 1 || ClientSize.Height < 1) return;
            var region = new Region(); region.MakeEmpty();
            int cw = ClientSize.Width, ch = ClientSize.Height;
            using (var path = new GraphicsPath()) {
                for (int y = 0; y < ch; y++) {
                    // Nearest-neighbour sampling. Client row y maps to art row y*400/ch, e.g. ch
                    // 200 and y 199 give row 398. The Min clamps keep the index inside the art.
                    int sy = Math.Min(399, y * 400 / ch), start = -1;
                    // The loop runs to x == cw, where opaque is false, so a run that reaches the
                    // right edge still closes.
                    for (int x = 0; x <= cw; x++) {
                        // Pixels with alpha of 32 or more out of 255 count as part of the window.
                        bool opaque = x < cw && alpha[sy * 1200 + Math.Min(1199, x * 1200 / cw)] >= 32;
                        if (opaque && start < 0) start = x;
                        // Each horizontal run of opaque pixels becomes a one-pixel-high rectangle
                        // in the path.
                        if (!opaque && start >= 0) { path.AddRectangle(new Rectangle(start, y, x - start, 1)); start = -1; }
                    }
                }
                region.Union(path);
            }
            // The old region is disposed only after the new one is assigned to the form.
            Region old = Region; Region = region; old?.Dispose(); Invalidate();
        }

        /// <summary>
        /// A null identity is treated as empty.
        /// </summary>
        private string Identity() { return (driver() ?? "").Trim(); }
        private string PhotoPath() {
            string id = Identity(); if (id.Length == 0) id = "local";
            using (var sha = SHA256.Create()) {
                // The file name comes from SHA-256 of the trimmed, lowercased identity. Identities
                // that differ only in case or surrounding spaces share one photo, and the identity
                // text does not appear in the path. An empty identity hashes "local".
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(id.ToLowerInvariant()));
                return Path.Combine(ClientStore.DataDir, "dash-natal-" + BitConverter.ToString(h).Replace("-", "") + ".jpg");
            }
        }
        /// <summary>
        /// Called on every data refresh. The key check keeps it cheap until the identity's path
        /// changes.
        /// </summary>
        private void LoadPhoto() {
            string path = PhotoPath();
            if (path == photoKey) return;
            photoKey = path; portrait?.Dispose(); portrait = null;
            try {
                // Copies the image into a new Bitmap so the source Image, and the lock GDI+ holds
                // on its file, can be released. A missing or unreadable file leaves portrait null.
                if (File.Exists(path)) using (Image src = Image.FromFile(path)) portrait = new Bitmap(src);
            } catch { }
            Invalidate();
        }
        private void ChoosePhoto() {
            using (var dlg = new OpenFileDialog { Title = "Foto do motorista - Dash Natal", Filter = "Imagens|*.jpg;*.jpeg;*.png;*.bmp", CheckFileExists = true }) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try {
                    // Files over 15 MB are rejected before decoding, and images over 12000 pixels
                    // in either dimension after.
                    if (new FileInfo(dlg.FileName).Length > 15 * 1024 * 1024) throw new InvalidOperationException("Imagem maior que 15 MB.");
                    using (Image src = Image.FromFile(dlg.FileName)) {
                        if (src.Width > 12000 || src.Height > 12000) throw new InvalidOperationException("Imagem muito grande.");
                        using (Bitmap square = new Bitmap(384, 384))
                        using (Graphics g = Graphics.FromImage(square)) {
                            g.Clear(Color.Black); g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            // The chosen image is centre-cropped to a 384 square and saved as JPEG
                            // at the identity's path.
                            Cover(g, src, new RectangleF(0, 0, 384, 384));
                            ClientStore.Ensure(); square.Save(PhotoPath(), ImageFormat.Jpeg);
                        }
                    }
                    // The path is usually unchanged, so photoKey is cleared to force the new file
                    // to load.
                    photoKey = null; LoadPhoto();
                } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Foto do motorista"); }
            }
        }

        private async Task RefreshData() {
            // Skips the tick while a read is pending, the form is closing, or it is hidden.
            if (busy || closing || !Visible) return; busy = true;
            // closing is checked again after the await, because the form may have closed while the
            // feed was awaited.
            try { var d = await read(); if (!closing) { data = d; LoadPhoto(); Invalidate(); } }
            catch { if (!closing) { data = null; Invalidate(); } }
            finally { busy = false; }
        }
        /// <summary>
        /// A missing, null, NaN or infinite value becomes 0, so a zero reading and a missing one
        /// look the same to callers.
        /// </summary>
        private static double Num(JObject d, string p) { double v = d == null ? double.NaN : d.SelectToken(p, false)?.Value<double?>() ?? double.NaN; return double.IsNaN(v) || double.IsInfinity(v) ? 0 : v; }
        /// <summary>
        /// A missing or null token reads as false.
        /// </summary>
        private static bool Flag(JObject d, string p) { return d != null && (d.SelectToken(p, false)?.Value<bool?>() ?? false); }
        /// <summary>
        /// Null, empty or whitespace text is replaced by the fallback.
        /// </summary>
        private static string Str(JObject d, string p, string fallback = "—") { string s = d?.SelectToken(p, false)?.Value<string>(); return string.IsNullOrWhiteSpace(s) ? fallback : s; }
        /// <summary>
        /// Negatives become 0. Math.Round rounds halves to even, so 2.5 gives "2" and 3.5 gives
        /// "4". The number is then formatted with the pt-BR culture.
        /// </summary>
        private static string N(double x) { return Math.Round(Math.Max(0, x)).ToString("0", Pt); }

        private static void Cover(Graphics g, Image im, RectangleF r) {
            // Scales by the larger ratio so the image fills r and is centred, and the overflow is
            // cut by the caller's clip. For 800×400 into 384×384 the scale is 0.96, giving 768×384
            // at x offset -192.
            float scale = Math.Max(r.Width / im.Width, r.Height / im.Height), dw = im.Width * scale, dh = im.Height * scale;
            g.DrawImage(im, new RectangleF(r.X + (r.Width - dw) / 2, r.Y + (r.Height - dh) / 2, dw, dh));
        }
        /// <summary>
        /// Text wider than maxWidth is shrunk in proportion: size 27 measuring 230 with a limit of
        /// 115 gives 13.5. Alignment uses the glyph path bounds, so centre and right align to the
        /// ink. An outline is drawn for every colour except black, and its width follows the
        /// requested size.
        /// </summary>
        private static void Value(Graphics g, string text, float x, float baseline, float maxWidth, float size, Color color,
            bool center = false, bool right = false, bool italic = true) {
            if (string.IsNullOrWhiteSpace(text)) text = "—";
            FontStyle style = FontStyle.Bold | (italic ? FontStyle.Italic : 0);
            using (var fmt = (StringFormat)StringFormat.GenericTypographic.Clone())
            using (var family = new FontFamily("Segoe UI")) {
                fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                float fit = size;
                using (var probe = new Font(family, size, style, GraphicsUnit.Pixel)) {
                    float original = g.MeasureString(text, probe, PointF.Empty, fmt).Width;
                    if (original > maxWidth) fit = size * maxWidth / original;
                }
                using (var path = new GraphicsPath()) {
                    // Converts the family's cell ascent from design units to pixels at the fitted
                    // size. The translation below uses it to put the glyph baseline on the given
                    // baseline.
                    float ascent = fit * family.GetCellAscent(style) / family.GetEmHeight(style);
                    path.AddString(text, family, (int)style, fit, new PointF(0, 0), fmt);
                    RectangleF bounds = path.GetBounds();
                    float left = center ? x - bounds.Width / 2 : right ? x - bounds.Width : x;
                    // Subtracting bounds.X removes the left side bearing, so x marks the edge of
                    // the ink.
                    using (var tx = new Matrix()) { tx.Translate(left - bounds.X, baseline - ascent); path.Transform(tx); }
                    if (color != Color.Black) using (var border = new Pen(Color.FromArgb(160, 2, 15, 22), size >= 60 ? 2 : 1) { LineJoin = LineJoin.Round }) g.DrawPath(border, path);
                    using (var brush = new SolidBrush(color)) g.FillPath(brush, path);
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // The scale is set first, so everything below is drawn in 1200×400 units.
            g.ScaleTransform(ClientSize.Width / W, ClientSize.Height / H);
            if (landscape == null) return;
            g.DrawImage(landscape, new RectangleF(0, 0, W, H));

            if (portrait != null) {
                var frame = new RectangleF(48, 119, 122, 122);
                // The portrait is clipped to a circle in the frame, then the saved graphics state
                // is restored.
                using (var clip = new GraphicsPath()) { clip.AddEllipse(frame); GraphicsState s = g.Save(); g.SetClip(clip); Cover(g, portrait, frame); g.Restore(s); }
                // Re-stamp the bubble from the art over the photo.
                var bubble = new Rectangle(126, 205, 47, 43);
                using (var clip = new GraphicsPath()) { clip.AddEllipse(bubble); GraphicsState s = g.Save(); g.SetClip(clip); g.DrawImage(landscape, bubble, bubble, GraphicsUnit.Pixel); g.Restore(s); }
            }

            // live needs a connected feed, and active also needs a job. Route and cargo fields are
            // shown only when active.
            bool live = Flag(data, "display.connected"), active = live && Flag(data, "display.on_job");
            double speed = Num(data, "truck.speed_kmh"), limit = Num(data, "truck.speed_limit_kmh");
            double fuelPercent = Math.Max(0, Math.Min(100, Num(data, "fuel.percent")));
            // When the feed has no driver name, the local identity is shown.
            string driverName = Str(data, "driver", Identity());

            Value(g, driverName, 239, 168, 115, 27, Color.White);
            Value(g, live ? Str(data, "truck.model") : "—", 246, 233, 144, 23, Color.White);
            Value(g, active ? Str(data, "route.source") : "—", 89, 326, 101, 24, Color.White);
            Value(g, active ? Str(data, "route.destination") : "—", 331, 326, 106, 24, Color.White);
            // The limit is black, so Value draws it without an outline.
            Value(g, live && limit > 0 ? N(limit) : "—", 785, 169, 52, 31, Color.Black, center: true, italic: false);
            Value(g, active ? N(Num(data, "route.distance_remaining_km")) + " km" : "—", 1139, 188, 158, 45, Color.White, right: true);
            Value(g, live ? N(Num(data, "fuel.current_l")) + " L" : "—", 835, 253, 93, 24, Color.White);
            var tank = new RectangleF(934, 235, 157, 14);
            using (var back = new SolidBrush(Color.FromArgb(8, 23, 33))) g.FillRectangle(back, tank);
            if (live && fuelPercent > 0) {
                // fuelPercent is clamped to 0–100, so the bar stays within 157 units. 40% gives
                // 62.8.
                var gauge = new RectangleF(934, 235, (float)(157 * fuelPercent / 100), 14);
                using (var green = new LinearGradientBrush(gauge, Color.FromArgb(169, 255, 48), Color.FromArgb(11, 158, 0), 90)) g.FillRectangle(green, gauge);
            }
            Value(g, live ? N(fuelPercent) + "%" : "—", 1150, 248, 55, 23, Color.White, right: true);
            // pt-BR formatting writes 12.5 as "12,5 t".
            Value(g, active ? Num(data, "cargo.weight_t").ToString("0.#", Pt) + " t" : "—", 816, 328, 90, 24, Color.White);
            Value(g, active ? Str(data, "cargo.name") : "Sem carga", 997, 326, 111, 21, Color.White);

            if (live) {
                GraphicsState s = g.Save();
                g.TranslateTransform(595, 219);
                // Speeds are clamped to 0–160 and mapped linearly over 270°: 0 gives -135°, 80
                // gives 0° (needle straight up) and 160 gives +135°.
                g.RotateTransform((float)(-135 + Math.Min(160, Math.Max(0, speed)) * 270 / 160));
                var red = new[] { new PointF(-5, 1), new PointF(0, -97), new PointF(5, 1) };
                using (var grad = new LinearGradientBrush(new RectangleF(-5, -97, 10, 98), Color.FromArgb(255, 179, 164), Color.FromArgb(137, 0, 0), 0f))
                    g.FillPolygon(grad, red);
                using (var b = new Pen(Color.FromArgb(250, 90, 56), 1)) g.DrawPolygon(b, red);
                g.Restore(s);
                // The hub is drawn after the rotation is restored and is centred on the pivot
                // (595,219).
                using (var hub = new SolidBrush(Color.FromArgb(12, 38, 54))) g.FillEllipse(hub, 587, 211, 16, 16);
                using (var hubBorder = new Pen(Color.FromArgb(88, 123, 148), 2)) g.DrawEllipse(hubBorder, 587, 211, 16, 16);
            }
            // Red only when more than 1 km/h over the limit: 81 against 80 stays white and 81.5
            // turns red.
            Color speedColor = live && limit > 0 && speed > limit + 1 ? Color.FromArgb(255, 86, 86) : Color.White;
            Value(g, live ? N(speed) : "—", 595, 256, 138, 77, speedColor, center: true);
            // Shows the cruise set speed when cruise is on, OFF when it is off, and a dash while
            // not connected.
            Value(g, !live ? "—" : Flag(data, "truck.cruise") ? N(Num(data, "truck.cruise_speed_kmh")) + " km/h" : "OFF",
                615, 334, 108, 22, Color.FromArgb(81, 250, 53), center: true);
            // Drawn just below the speed readout while not connected.
            if (!live) Value(g, "GPS DESCONECTADO", 595, 284, 150, 11, Color.LightSalmon, center: true);

            // Three upward wind lines.
            using (var pen = new Pen(Color.FromArgb(215, 255, 222, 155), 1.8f)) {
                g.DrawLine(pen, 1141, 365, 1151, 355);
                g.DrawLine(pen, 1147, 367, 1154, 360);
                g.DrawLine(pen, 1153, 368, 1157, 364);
            }
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Only the left button starts a gesture. The press location decides between resize and
            // drag.
            if (e.Button != MouseButtons.Left) return;
            resizeEdge = ResizeEdge(e.Location);
            if (resizeEdge != 0) {
                resizing = true;
                resizeStart = Cursor.Position;
                resizeStartBounds = Bounds;
                Cursor = EdgeCursor(resizeEdge);
            } else {
                drag = e.Location;
                dragging = true;
                moved = false;
            }
            // Capture keeps mouse moves coming while the pointer is outside the clipped window.
            Capture = true;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (resizing && e.Button == MouseButtons.Left) {
                // Resizing uses screen coordinates because a left or top resize moves the window,
                // which would shift client coordinates. The size is limited by the working area of
                // the screen where the press began.
                Point pointer = Cursor.Position;
                Rectangle area = Screen.FromPoint(resizeStart).WorkingArea;
                Rectangle bounds = ResizeBounds(resizeStartBounds, resizeEdge,
                    pointer.X - resizeStart.X, pointer.Y - resizeStart.Y, area.Width, area.Height);
                if (Bounds != bounds) Bounds = bounds;
            } else if (dragging && e.Button == MouseButtons.Left) {
                // The window moves by the pointer's offset from the press point, so that point
                // stays under the cursor.
                Location = new Point(Left + e.X - drag.X, Top + e.Y - drag.Y);
                moved |= e.Location != drag;
            } else {
                // With no gesture running, hovering shows the cursor for the edge zone under the
                // pointer.
                Cursor = EdgeCursor(ResizeEdge(e.Location));
            }
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // Only resizes are saved. The window position is not stored.
            if (resizing) SaveSize();
            resizing = dragging = false;
            resizeEdge = 0;
            Capture = false;
        }
        protected override void OnMouseCaptureChanged(EventArgs e) {
            base.OnMouseCaptureChanged(e);
            // Losing capture ends the gesture the same way a mouse up does, and still saves a
            // resize in progress.
            if (!Capture) { if (resizing) SaveSize(); resizing = dragging = false; resizeEdge = 0; }
        }
        protected override void OnMouseDoubleClick(MouseEventArgs e) {
            base.OnMouseDoubleClick(e);
            // Maps the client point to design units. A double-click anywhere on the photo frame
            // opens the picker.
            float x = e.X * W / ClientSize.Width, y = e.Y * H / ClientSize.Height;
            if (x >= 45 && x <= 174 && y >= 112 && y <= 249) ChoosePhoto();
        }
        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            float x = e.X * W / ClientSize.Width, y = e.Y * H / ClientSize.Height;
            // A single left click on the small bubble next to the photo also opens the picker,
            // but not the release of a drag that moved the window.
            if (e.Button == MouseButtons.Left && !moved && x >= 130 && x <= 170 && y >= 205 && y <= 248) ChoosePhoto();
        }
    }
}
