/*
 * Holds the shared palette, fonts and GDI+ helpers that every custom control in this namespace
 * paints with, plus setup calls for a form's title bar and its menus. Colours are parsed once from
 * HTML hex strings into static fields, and the fonts are also created once and shared, so callers
 * must not dispose them. FillRounded builds its outline through RoundedRect, and the controls call
 * FillRounded, DrawDot and DrawInfoIcon from their OnPaint overrides. StyleMenu and StyleDropDown
 * attach a private renderer whose colour table and overrides map every menu state onto the same
 * palette.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui;

/// <summary>
/// Dark palette and drawing primitives for the Server Info window.
/// </summary>
public static class DarkTheme
{
    /// <summary>
    /// Every font below except Mono and Code uses this family.
    /// </summary>
    private const string Family = "Segoe UI";

    /// <summary>
    /// Native DWM call used only by UseDarkTitleBar; with PreserveSig it returns the HRESULT
    /// instead of throwing, and zero means success.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Accepts HTML colour notation such as "#1B202A" and gives an opaque colour; every palette
    /// field below is built through it when the class is first used.
    /// </summary>
    public static Color Hex(string hex) => ColorTranslator.FromHtml(hex);

    /// <summary>
    /// Surfaces (calm charcoal): window, header, card, menu.
    /// </summary>
    public static readonly Color Window = Hex("#1B202A");
    public static readonly Color Header = Hex("#171C25");
    public static readonly Color HeaderLine = Hex("#232938");
    public static readonly Color Card = Hex("#232938");
    public static readonly Color CardBorder = Hex("#2E3648");
    public static readonly Color Row = Hex("#1B202A");

    /// <summary>
    /// Text (bluish grey scale).
    /// </summary>
    public static readonly Color Text = Hex("#DEDEDE");
    public static readonly Color TextSecondary = Hex("#A0A6B2");
    public static readonly Color TextMuted = Hex("#7E828C");
    public static readonly Color MenuText = Hex("#A0A6B2");

    /// <summary>
    /// Accent colours (used sparingly).
    /// </summary>
    public static readonly Color Blue = Hex("#2190FD");
    public static readonly Color BlueHover = Hex("#3B9DFF");
    public static readonly Color Link = Hex("#42AEFA");
    public static readonly Color LinkHover = Hex("#6CC1FF");
    public static readonly Color Teal = Hex("#50CBDA");
    public static readonly Color TealBg = Hex("#183A40");
    public static readonly Color Green = Hex("#6DD58C");
    public static readonly Color GreenBg = Hex("#1E3A2B");
    public static readonly Color Amber = Hex("#FFD230");
    public static readonly Color AmberBg = Hex("#2A2718");
    public static readonly Color Red = Hex("#D56D6D");
    public static readonly Color RedBg = Hex("#3A2222");
    public static readonly Color Orange = Hex("#D5886D");

    // Secondary (grey) button and control outlines.
    public static readonly Color Secondary = Hex("#27303C");
    public static readonly Color SecondaryHover = Hex("#313B49");
    public static readonly Color Control = Hex("#404F60");
    public static readonly Color ControlHover = Hex("#47586B");
    public static readonly Color ControlBorder = Hex("#55647A");
    public static readonly Color DotIdle = Hex("#404F60");
    public static readonly Color Tooltip = Hex("#323B48");
    public static readonly Color TooltipBorder = Hex("#4A5568");
    public static readonly Color Menu = Hex("#151A22");
    public static readonly Color MenuBorder = Hex("#3A4457");
    public static readonly Color MenuHover = Hex("#1E3D63");

    /// <summary>
    /// Sizes are in points, the default unit of this Font constructor.
    /// </summary>
    public static readonly Font Body = new Font(Family, 9.75f);
    public static readonly Font BodyBold = new Font(Family, 9.75f, FontStyle.Bold);
    public static readonly Font Small = new Font(Family, 9.0f);
    public static readonly Font SmallBold = new Font(Family, 9.0f, FontStyle.Bold);
    public static readonly Font Note = new Font(Family, 9.5f);
    public static readonly Font Title = new Font(Family, 10.5f, FontStyle.Bold);
    public static readonly Font PanelTitle = new Font(Family, 11.25f, FontStyle.Bold);
    public static readonly Font Brand = new Font(Family, 12.75f, FontStyle.Bold);
    public static readonly Font BrandSub = new Font(Family, 8.75f);
    public static readonly Font Mono = new Font("Consolas", 10.5f);
    public static readonly Font Code = new Font("Consolas", 16.5f, FontStyle.Bold);

    /// <summary>
    /// Measures the single-line pixel width of text as TextRenderer draws it. The unbounded size
    /// prevents wrapping, and NoPadding drops the side padding TextRenderer adds by default, so
    /// callers add their own margins (Pill adds 36, DarkButton 20). The Graphics comes from the
    /// control itself and is disposed on return.
    /// </summary>
    public static int TextWidth(Control control, string text, Font font)
    {
        using var graphics = control.CreateGraphics();
        Size size = TextRenderer.MeasureText(
            graphics,
            text,
            font,
            new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPadding);
        return size.Width;
    }

    /// <summary>
    /// Traces the outline clockwise as four quarter-circle arcs of diameter 2 × radius, starting at
    /// the top-left corner at 180°. GraphicsPath joins consecutive arcs with straight edges, and
    /// CloseFigure adds the left edge. The shape only holds while that diameter fits both the width
    /// and the height; Pill passes Height / 2 so its ends become semicircles. The caller owns and
    /// disposes the returned path.
    /// </summary>
    public static GraphicsPath RoundedRect(RectangleF rect, float radius)
    {
        var path = new GraphicsPath();
        float d = radius * 2f;
        path.AddArc(rect.X, rect.Y, d, d, 180f, 90f);
        path.AddArc(rect.Right - d, rect.Y, d, d, 270f, 90f);
        path.AddArc(rect.Right - d, rect.Bottom - d, d, d, 0f, 90f);
        path.AddArc(rect.X, rect.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Fills the rounded shape and strokes the same path only when a border colour is given, so
    /// null leaves it unframed. Antialiasing is switched on for the caller's Graphics and stays on
    /// for whatever it draws next.
    /// </summary>
    public static void FillRounded(Graphics g, RectangleF rect, float radius, Color fill, Color? border = null, float borderWidth = 1f)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = RoundedRect(rect, radius);
        using var brush = new SolidBrush(fill);
        g.FillPath(brush, path);
        if (border != null)
        {
            using var pen = new Pen(border.Value, borderWidth);
            g.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// The bounding box starts at (x, y), so callers subtract half the size to centre the dot on a
    /// point.
    /// </summary>
    public static void DrawDot(Graphics g, float x, float y, float size, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, x, y, size, size);
    }

    /// <summary>
    /// Grey circled "i", drawn in GDI+ so ClearType never colours it.
    /// </summary>
    public static void DrawInfoIcon(Graphics g, RectangleF rect, Color color)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(color, 1.6f)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
        };
        // The ring is inset 1 px on each side so the 1.6 px pen stays inside rect; for 16 × 16 it
        // spans 14 × 14 from (1, 1) with cx = 8.
        g.DrawEllipse(pen, rect.X + 1, rect.Y + 1, rect.Width - 2, rect.Height - 2);
        float cx = rect.X + rect.Width / 2f;
        // The stem runs from 45% to 72% of the height, which is y 7.2 to 11.52 for a 16 px icon.
        g.DrawLine(pen, cx, rect.Y + rect.Height * 0.45f, cx, rect.Y + rect.Height * 0.72f);
        // A stroke only 1% tall (4.48 to 4.64 at 16 px) that the round caps turn into the dot of
        // the i.
        g.DrawLine(pen, cx, rect.Y + rect.Height * 0.28f, cx, rect.Y + rect.Height * 0.29f);
    }

    /// <summary>
    /// Sets DWM window attribute 20 to 1 (on) for the form's window, with 4 as the byte size of the
    /// int. A non-zero HRESULT triggers one retry with attribute 19, and that result is not
    /// checked. Reading form.Handle creates the window handle if it does not exist yet.
    /// </summary>
    public static void UseDarkTitleBar(Form form)
    {
        int value = 1;
        int result = DwmSetWindowAttribute(form.Handle, 20, ref value, 4);
        if (result != 0)
        {
            DwmSetWindowAttribute(form.Handle, 19, ref value, 4);
        }
    }

    /// <summary>
    /// Menu strip that renders every item via this palette.
    /// </summary>
    public static void StyleMenu(MenuStrip menu)
    {
        // Each call creates its own renderer. The strip takes the header colour so it merges with
        // the header area, and idle top-level items use the dimmer menu text.
        menu.Renderer = new DarkMenuRenderer();
        menu.BackColor = Header;
        menu.ForeColor = MenuText;
        menu.Font = Note;
        menu.Padding = new Padding(8, 2, 8, 2);
    }

    public static void StyleDropDown(ToolStripDropDown menu)
    {
        // Drop-downs get the darker Menu surface and full-brightness text, unlike the top-level
        // strip.
        menu.Renderer = new DarkMenuRenderer();
        menu.BackColor = Menu;
        menu.ForeColor = Text;
        menu.Font = Body;
    }

    /// <summary>
    /// Dark rendering: menu items show white text on a blue hover (web links
    /// keep their link colour and get no hover fill), checkmarks are green.
    /// </summary>
    private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// The colour table supplies the surfaces the base professional renderer still paints
        /// itself: strip, drop-down, image margin, separators and check backgrounds.
        /// </summary>
        public DarkMenuRenderer()
            : base(new DarkColorTable())
        {
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // An item counts as top-level when it sits directly on a MenuStrip with no parent
            // item.
            bool topLevel = e.Item.OwnerItem == null && e.Item.Owner is MenuStrip;
            bool highlighted = e.Item.Selected || e.Item.Pressed;
            // This is a direct cast, so an item's Tag must be null or a string here. Items tagged
            // "link" keep their link colours even when disabled.
            if ((string)e.Item.Tag == "link")
            {
                e.TextColor = highlighted ? LinkHover : Link;
            }
            else
            {
                // Order of checks: disabled comes first, then hover or press gives white, then
                // top-level versus drop-down colour.
                e.TextColor = !e.Item.Enabled
                    ? TextMuted
                    : highlighted ? Color.White : topLevel ? MenuText : Text;
            }
            base.OnRenderItemText(e);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            // Base is never called, so the professional renderer's own highlight is never drawn.
            // Idle, disabled and link items keep the background painted underneath.
            if ((!e.Item.Selected && !e.Item.Pressed) || !e.Item.Enabled || (string)e.Item.Tag == "link")
            {
                return;
            }

            // No accent strip: just a soft rounded fill.
            var rect = new RectangleF(2.5f, 1.5f, e.Item.Width - 5, e.Item.Height - 3);
            // The fill is inset 2.5 px sideways and 1.5 px vertically in item coordinates, so a
            // 120 × 22 item gets a 115 × 19 rounded fill with 4 px corners.
            FillRounded(e.Graphics, rect, 4f, MenuHover);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // Replaces the base check glyph and its box with a green tick inside the image
            // rectangle, shrunk by 4 px per side. For a 16 × 16 area at (x, y) the points are
            // (x+4, y+8), (x+6, y+12) and (x+12, y+4), because integer division rounds the
            // one-third step down.
            Rectangle b = e.ImageRectangle;
            var r = new Rectangle(b.X + 4, b.Y + 4, b.Width - 8, b.Height - 8);
            using var pen = new Pen(Green, 2f);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawLines(
                pen,
                new[]
                {
                    new Point(r.Left, r.Top + r.Height / 2),
                    new Point(r.Left + r.Width / 3, r.Bottom),
                    new Point(r.Right, r.Top),
                });
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // Only the colour changes; the base renderer still decides the submenu arrow's shape
            // and position.
            e.ArrowColor = TextMuted;
            base.OnRenderArrow(e);
        }
    }

    /// <summary>
    /// Inside this class MenuBorder names its own override, so both separator colours also resolve
    /// to DarkTheme.MenuBorder. Menu and Header refer to the outer palette fields.
    /// </summary>
    private sealed class DarkColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// Equal begin and end colours turn the strip's gradient into a flat fill.
        /// </summary>
        public override Color MenuStripGradientBegin => Header;
        public override Color MenuStripGradientEnd => Header;
        public override Color MenuBorder => DarkTheme.MenuBorder;
        public override Color ToolStripDropDownBackground => Menu;
        public override Color ImageMarginGradientBegin => Menu;
        public override Color ImageMarginGradientMiddle => Menu;
        public override Color ImageMarginGradientEnd => Menu;
        public override Color SeparatorDark => MenuBorder;
        public override Color SeparatorLight => MenuBorder;
        /// <summary>
        /// Check backgrounds match the menu or hover colour, so no box shows behind the green tick.
        /// </summary>
        public override Color CheckBackground => Menu;
        public override Color CheckSelectedBackground => MenuHover;
        public override Color CheckPressedBackground => MenuHover;
    }
}
