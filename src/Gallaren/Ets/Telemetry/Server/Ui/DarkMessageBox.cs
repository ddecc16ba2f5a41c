/*
 * Builds MessageBox-style dialogs on a themed Form: the public Show overloads turn a
 * MessageBoxButtons value into result and caption arrays, Ask supplies custom Yes/No captions, and
 * the private Show lays out a DialogIcon, a wrapped label and a bottom bar of DarkButtons, plays
 * the icon's system sound and shows the dialog modally. DialogIcon paints its icon from vector
 * shapes.
 */
using System;
using System.Drawing;
using System.Media;
using System.Windows.Forms;
using Gallaren.Ets.Telemetry.Server.Helpers;

namespace Gallaren.Ets.Telemetry.Server.Ui
{
    public class DarkDialog : Form
    {
        public DarkDialog()
        {
            BackColor = DarkTheme.Window;
            ForeColor = DarkTheme.Text;
            Font = DarkTheme.Body;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ShowInTaskbar = false;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Called after the base handler so the window handle exists; if the handle is
            // re-created, this runs again.
            DarkTheme.UseDarkTitleBar(this);
        }
    }

    // flat, round, MessageBoxIcon-shaped icon drawn in theme colours
    public sealed class DialogIcon : Control
    {
        private MessageBoxIcon _kind = MessageBoxIcon.Information;

        public DialogIcon()
        {
            DoubleBuffered = true;
            Size = new Size(32, 32);
            BackColor = DarkTheme.Window;
        }

        public MessageBoxIcon Kind
        {
            get { return _kind; }
            set { _kind = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            Color ink;
            Color wash;
            // Hand (also Error and Stop) is red and Exclamation (also Warning) amber; every other
            // kind, including Question, Information and None, uses the link colour.
            switch (_kind)
            {
                case MessageBoxIcon.Hand: ink = DarkTheme.Red; wash = DarkTheme.RedBg; break;
                case MessageBoxIcon.Exclamation: ink = DarkTheme.Amber; wash = DarkTheme.AmberBg; break;
                default: ink = DarkTheme.Link; wash = DarkTheme.MenuHover; break;
            }
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var washBrush = new SolidBrush(wash))
                g.FillEllipse(washBrush, 0, 0, Width - 1, Height - 1);

            // s scales the 32px design to the actual size; at 32x32 s is 1 and the pen 2.6px wide.
            float w = Width / 2f, h = Height / 2f, s = Width / 32f;
            Pen pen = new Pen(ink, 2.6f * s);
            pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
            pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            using (pen)
            {
                if (_kind == MessageBoxIcon.Hand)
                {
                    g.DrawLine(pen, w - 5 * s, h - 5 * s, w + 5 * s, h + 5 * s);
                    g.DrawLine(pen, w + 5 * s, h - 5 * s, w - 5 * s, h + 5 * s);
                }
                else if (_kind == MessageBoxIcon.Question)
                {
                    using (var font = new Font(DarkTheme.Brand.FontFamily, 18 * s, FontStyle.Bold, GraphicsUnit.Pixel))
                        TextRenderer.DrawText(g, "?", font, new Rectangle(0, 0, Width, Height), ink,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                else
                {
                    bool warn = _kind == MessageBoxIcon.Exclamation;
                    // Exclamation puts the stem on top and the dot below; any other kind reaching
                    // here gets the dot above and the stem below. At 32px: warning stem 9–18 with
                    // dot at 23, otherwise dot at 9 and stem 14–23.
                    float stemTop = warn ? h - 7 * s : h - 2 * s;
                    float stemEnd = warn ? h + 2 * s : h + 7 * s;
                    float dotY = warn ? h + 7 * s : h - 7 * s;
                    g.DrawLine(pen, w, stemTop, w, stemEnd);
                    // A 0.1px line with round caps renders as a dot about the pen's width.
                    g.DrawLine(pen, w, dotY, w, dotY + 0.1f);
                }
            }
        }
    }

    public static class DarkMessageBox
    {
        private const int MaxTextWidth = 380;

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            var results = Results(buttons);
            // Button captions come from L.Get lookups matching each result.
            return Show(owner, text, caption, icon, results, Array.ConvertAll(results, Label), defaultButton);
        }

        // buttons captioned with custom wording: Ask(this, msg, cap, "Save", "Discard")
        public static DialogResult Ask(IWin32Window owner, string text, string caption, string yes, string no)
        {
            // Always uses the Question icon with the first button as default; closing from the
            // title bar returns No, since No is the cancel button and Cancel is not among the
            // results.
            return Show(owner, text, caption, MessageBoxIcon.Question,
                new[] { DialogResult.Yes, DialogResult.No }, new[] { yes, no }, MessageBoxDefaultButton.Button1);
        }

        private static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxIcon icon,
            DialogResult[] results, string[] labels, MessageBoxDefaultButton defaultButton)
        {
            using (var dlg = new DarkDialog { Text = caption })
            {
                var mark = new DialogIcon { Kind = icon, Location = new Point(24, 24) };
                var label = new Label
                {
                    Text = text,
                    UseMnemonic = false,
                    ForeColor = DarkTheme.Text,
                    BackColor = DarkTheme.Window,
                    Location = new Point(mark.Right + 16, 24),
                };
                // NoPrefix matches UseMnemonic = false, so an ampersand in the text is measured as
                // it is shown.
                label.Size = TextRenderer.MeasureText(text, DarkTheme.Body, new Size(MaxTextWidth, 0),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                if (label.Height < mark.Height) label.Top += (mark.Height - label.Height) / 2; // centre short text beside the icon

                var bar = new Panel { BackColor = DarkTheme.Header, Height = 60, Dock = DockStyle.Bottom };
                // Width fits the label plus a 24px margin, never under 300px; the 32px icon at
                // (24,24) puts the label at x = 72.
                int width = Math.Max(label.Right + 24, 300);
                int x = width - 20;
                // Button3 asks for index 2 even when fewer buttons exist; AcceptButton below is
                // clamped to the last button for that case.
                int defaultIndex = defaultButton == MessageBoxDefaultButton.Button3 ? 2
                    : defaultButton == MessageBoxDefaultButton.Button2 ? 1 : 0;
                var buttonList = new System.Collections.Generic.List<DarkButton>();
                for (int i = results.Length - 1; i >= 0; i--) // laid out right to left, the last button rightmost
                {
                    var button = new DarkButton
                    {
                        Text = labels[i],
                        DialogResult = results[i],
                        Primary = i == defaultIndex,
                        Font = DarkTheme.Body,
                        BackColor = DarkTheme.Header,
                        Height = 32,
                    };
                    // Each button is at least 88px, or its caption width plus 32px; 8px separate
                    // buttons and the rightmost ends 20px from the edge.
                    button.Width = Math.Max(88, DarkTheme.TextWidth(button, button.Text, button.Font) + 32);
                    x -= button.Width;
                    // y = 14 centres the 32px button in the 60px bar.
                    button.Location = new Point(x, 14);
                    x -= 8;
                    bar.Controls.Add(button);
                    // Inserting at the front restores the results order, so list indices match
                    // defaultIndex.
                    buttonList.Insert(0, button);
                }

                // Height is the taller of label and icon, a 24px margin, then the bar.
                dlg.ClientSize = new Size(width, Math.Max(label.Bottom, mark.Bottom) + 24 + bar.Height);
                dlg.Controls.AddRange(new Control[] { mark, label, bar });
                dlg.AcceptButton = buttonList[Math.Min(defaultIndex, buttonList.Count - 1)];
                // The Cancel button becomes the cancel button, else the No button, else the last
                // one: for YesNoCancel that is Cancel, for YesNo it is No, for OK it is OK.
                dlg.CancelButton = buttonList.Find(delegate (DarkButton b) { return b.DialogResult == DialogResult.Cancel; })
                    ?? buttonList.Find(delegate (DarkButton b) { return b.DialogResult == DialogResult.No; })
                    ?? buttonList[buttonList.Count - 1];
                dlg.ActiveControl = (Control)dlg.AcceptButton; // focus the default button

                if (owner == null) dlg.StartPosition = FormStartPosition.CenterScreen;
                Sound(icon);
                DialogResult result = dlg.ShowDialog(owner);
                // Closing from the title bar reports Cancel; when Cancel is not offered this maps
                // it to the cancel button's result, so a YesNo dialog closed that way returns No.
                return result == DialogResult.Cancel && Array.IndexOf(results, DialogResult.Cancel) < 0
                    ? dlg.CancelButton.DialogResult
                    : result;
            }
        }

        private static DialogResult[] Results(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.OK: return new[] { DialogResult.OK };
                // Only these four button sets are supported; any other value throws.
                default: throw new NotSupportedException(buttons.ToString());
            }
        }

        private static string Label(DialogResult result)
        {
            switch (result)
            {
                case DialogResult.Yes: return L.Get("dialog.yes");
                case DialogResult.No: return L.Get("dialog.no");
                case DialogResult.Cancel: return L.Get("dialog.cancel");
                // Any other result, OK in practice, uses the OK caption.
                default: return L.Get("dialog.ok");
            }
        }

        // Windows' default chime for each message box kind
        private static void Sound(MessageBoxIcon icon)
        {
            // Information shares Asterisk's enum value, Warning shares Exclamation's and Error and
            // Stop share Hand's, so they play those sounds; None plays nothing.
            switch (icon)
            {
                case MessageBoxIcon.Hand: SystemSounds.Hand.Play(); break;
                case MessageBoxIcon.Exclamation: SystemSounds.Exclamation.Play(); break;
                case MessageBoxIcon.Question: SystemSounds.Question.Play(); break;
                case MessageBoxIcon.Asterisk: SystemSounds.Asterisk.Play(); break;
            }
        }
    }
}
