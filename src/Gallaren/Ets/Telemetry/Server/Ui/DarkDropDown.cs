/*
 * Draws a themed single-selection drop-down. The field paints the selected item and a chevron.
 * Opening it shows a ToolStripDropDown that hosts a custom-painted list surface. Callers fill the
 * public Items list, and SelectedIndex alone holds the selection, raising SelectedIndexChanged
 * only when it actually changes. Keys reach HandleListKey either from the field's OnKeyDown or
 * from the popup's ProcessDialogKey, so both paths move the same hot row and commit through
 * Choose. Choose closes the popup before setting the index. The field and the list share DrawRow,
 * so a row looks the same in both places.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Gallaren.Ets.Telemetry.Server.Ui
{
    /// <summary>
    /// Drop-down sin estilo de sistema. ComboBoxStyle.DropDownList conserva la barra de selección
    /// azul del tema al perder el foco y el botón oscuro de Windows; este dibuja campo y fichas
    /// (ítem con texto secundario a la derecha) con el tema, y despliega una tira flotante con una
    /// barra de desplazamiento fina como la del sistema.
    /// </summary>
    public sealed class DarkDropDown : Control
    {
        /// <summary>
        /// One row: Text is drawn on the left and cut with an ellipsis, Detail is drawn
        /// right-aligned in the monospace font, and Value is carried for the caller and not read by
        /// this class.
        /// </summary>
        public sealed class Item
        {
            public string Text;
            public string Detail;
            public object Value;
            public Item() { }
        }

        /// <summary>
        /// Every list row is this tall, so the popup height, the scroll thumb and RowAt all derive
        /// from it; with 8 visible rows the list is at most 8 × 22 = 176 px tall.
        /// </summary>
        private const int RowHeight = 22;
        /// <summary>
        /// Strip reserved at the right of the field for the chevron; the selected row is drawn only
        /// in the width left of it.
        /// </summary>
        private const int ArrowWidth = 20;
        private const int MaxVisibleRows = 8;

        public readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// -1 means nothing is selected, and the field then draws only the chevron.
        /// </summary>
        private int _selectedIndex = -1;
        private bool _hover;
        /// <summary>
        /// True only between an outside-click close of the popup and the queued callback in
        /// OnPopupClosed, so the same mouse-down that closed the list does not reopen it in
        /// OnMouseDown.
        /// </summary>
        private bool _closedByClick;
        /// <summary>
        /// Built on the first Open and reused for every later opening, together with _list.
        /// </summary>
        private ListPopup _popup;
        private ListSurface _list;

        public event EventHandler SelectedIndexChanged;

        public DarkDropDown()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            Font = DarkTheme.Body;
            BackColor = DarkTheme.Control;
            ForeColor = DarkTheme.Text;
            Height = 24;
            // Lets the control take focus so the key handlers below receive input.
            SetStyle(ControlStyles.Selectable, true);
        }

        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                // Re-assigning the current index does nothing, which is why Choose can set it
                // without checking and no duplicate event fires.
                if (value == _selectedIndex) return;
                _selectedIndex = value;
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(this, EventArgs.Empty);
            }
        }

        public Item SelectedItem
        {
            get { return _selectedIndex >= 0 ? Items[_selectedIndex] : null; }
            // IndexOf returns -1 for an item not in Items, so assigning such an item, or null,
            // clears the selection.
            set { SelectedIndex = Items.IndexOf(value); }
        }

        public bool DroppedDown
        {
            get { return _popup != null && _popup.Visible; }
            // Setting false before any popup exists does nothing.
            set { if (value) Open(); else if (_popup != null) _popup.Close(); }
        }

        private void Open()
        {
            // An empty list never opens, and a second Open while the popup is visible is ignored.
            if (Items.Count == 0 || DroppedDown) return;
            if (_popup == null)
            {
                _list = new ListSurface(this);
                _popup = new ListPopup(this);
                DarkTheme.StyleDropDown(_popup);
                _popup.Items.Add(new ToolStripControlHost(_list) { AutoSize = false,
                    Margin = Padding.Empty, Padding = Padding.Empty });
                _popup.Closed += (s, e) => OnPopupClosed(e.CloseReason);
            }
            // Sized on every opening because Items and the field width can change between
            // openings; e.g. 3 items give a 66 px list, and 12 items are capped at 8 rows, or 176
            // px.
            _list.Size = new Size(Width - 2, Math.Min(Items.Count, MaxVisibleRows) * RowHeight);
            // The popup is 2 px larger than the list in both directions, leaving a one-pixel frame
            // around the hosted list.
            _popup.Size = new Size(Width, _list.Height + 2);
            // The hot row starts on the current selection, and ScrollTo centres that selection in
            // the visible window.
            _list.Hot = _selectedIndex;
            _list.ScrollTo(_selectedIndex);
            _popup.Show(this, new Point(0, Height + 2));
        }

        private void OnPopupClosed(ToolStripDropDownCloseReason reason)
        {
            // Repaints so the open-state background and border go back to normal.
            Invalidate();
            if (!IsHandleCreated) return;
            _closedByClick = reason == ToolStripDropDownCloseReason.AppClicked;
            // The queued callback runs after the messages already pending, including the
            // mouse-down that caused an outside-click close, so the flag is cleared only after
            // OnMouseDown has checked it; then focus is dropped from the field if it still holds
            // it.
            BeginInvoke((Action)(() =>
            {
                _closedByClick = false;
                Form f = FindForm();
                if (f.ActiveControl == this) f.ActiveControl = null; // quitar el cuadro de foco
            }));
        }

        private void Choose(int index)
        {
            // Closing first means the popup is already gone when SelectedIndexChanged handlers
            // run.
            _popup.Close();
            SelectedIndex = index;   // setter no-op si ya estaba seleccionado
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && !_closedByClick) Open();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Only while open; each wheel event moves one row whatever the size of Delta, with a
            // positive Delta scrolling up.
            if (DroppedDown) _list.Scroll(e.Delta > 0 ? -1 : 1);
            base.OnMouseWheel(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The popup is no child control, so it and the list it hosts are disposed here.
            if (disposing && _popup != null) _popup.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        // Sin ello, las teclas de navegación quedan al motor de Tab del contenedor
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Up: case Keys.Down:
                case Keys.Return: case Keys.Escape:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        private bool HandleListKey(Keys keyData)
        {
            // Returns true when the key was consumed. Enter or Space commit the hot row, or the
            // current selection when no row is hot, which only closes the list because the setter
            // ignores an unchanged index. Escape and F4 close without changing the selection.
            if (keyData == Keys.Down) _list.MoveHot(1);
            else if (keyData == Keys.Up) _list.MoveHot(-1);
            else if (keyData == Keys.Return || keyData == Keys.Space) Choose(_list.Hot < 0 ? _selectedIndex : _list.Hot);
            else if (keyData == Keys.Escape || keyData == Keys.F4) _popup.Close();
            else return false;
            return true;
        }

        protected override void OnKeyDown(System.Windows.Forms.KeyEventArgs e)
        {
            // While open, keys the list does not handle go to the base class unhandled. While
            // closed, Alt+Down, F4, Space and Enter open the list, and plain Up and Down step the
            // selection one item at a time, stopping at the first and last items and raising the
            // event on each step. KeyCode ignores modifiers, so Shift+Down steps too.
            if (DroppedDown)
            {
                if (!HandleListKey(e.KeyData)) { base.OnKeyDown(e); return; }
            }
            else if (e.KeyData == (Keys.Down | Keys.Alt) || e.KeyData == Keys.F4 || e.KeyData == Keys.Space || e.KeyData == Keys.Return) Open();
            else if (e.KeyCode == Keys.Down && _selectedIndex < Items.Count - 1) SelectedIndex = _selectedIndex + 1;
            else if (e.KeyCode == Keys.Up && _selectedIndex > 0) SelectedIndex = _selectedIndex - 1;
            else { base.OnKeyDown(e); return; }
            e.Handled = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Hover or an open list lightens the background, and the border turns blue when the
            // field shows focus cues or is open.
            g.Clear(_hover || DroppedDown ? DarkTheme.ControlHover : DarkTheme.Control);
            using (var pen = new Pen(Focused && ShowFocusCues || DroppedDown ? DarkTheme.Blue : DarkTheme.ControlBorder))
                g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

            // The selected row is drawn with hot set to false, so it uses the normal text colours
            // rather than the white used over the blue hot fill.
            if (_selectedIndex >= 0)
                DrawRow(g, Items[_selectedIndex],
                    new Rectangle(1, 0, Width - ArrowWidth - 1, Height), false);
            DrawChevron(g, Width - ArrowWidth / 2f - 1, Height / 2f, DarkTheme.TextSecondary);
        }

        // ---- pintura compartida: la ficha del campo y cada ítem de la tira ----

        private static void DrawRow(Graphics g, Item item, Rectangle bounds, bool hot)
        {
            // Detail is measured first and pinned 8 px from the right edge, and Text gets what is
            // left after a 6 px indent and a 12 px gap. E.g. bounds at x 0 with width 200 and a 40
            // px detail put the detail at x 152 and give the text a rectangle starting at x 6 that
            // is 140 px wide.
            int detailWidth = TextRenderer.MeasureText(g, item.Detail, DarkTheme.Mono,
                Size.Empty, TextFormatFlags.NoPadding).Width;
            var detailRect = new Rectangle(bounds.Right - 8 - detailWidth, bounds.Y, detailWidth, bounds.Height);
            var textRect = new Rectangle(bounds.X + 6, bounds.Y,
                detailRect.Left - 12 - bounds.X, bounds.Height);
            TextRenderer.DrawText(g, item.Text, DarkTheme.Body, textRect,
                hot ? Color.White : DarkTheme.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, item.Detail, DarkTheme.Mono, detailRect,
                hot ? Color.White : DarkTheme.TextSecondary,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private static void DrawChevron(Graphics g, float cx, float cy, Color color)
        {
            // Antialiasing is switched on for the shared Graphics and left on after the chevron is
            // drawn.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var pen = new Pen(color, 1.6f))
            {
                pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                // Three points form a 7 px wide downward V centred on (cx, cy).
                g.DrawLines(pen, new[]
                {
                    new PointF(cx - 3.5f, cy - 1.5f), new PointF(cx, cy + 2), new PointF(cx + 3.5f, cy - 1.5f)
                });
            }
        }

        // ---- la tira desplegada ----

        private sealed class ListPopup : ToolStripDropDown
        {
            private readonly DarkDropDown _owner;
            public ListPopup(DarkDropDown owner)
            {
                _owner = owner;
                AutoSize = false;
                Padding = Margin = Padding.Empty;
                BackColor = DarkTheme.Menu;
            }
            // Flechas y Enter son del DropDown: ProcessDialogKey corre antes del filtro de teclas
            // del ToolStripControlHost, que las robaba al foco interno del contenedor.
            protected override bool ProcessDialogKey(Keys keyData)
                => _owner.HandleListKey(keyData) || base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// Draws and hit-tests a window of the owner's Items that starts at _first and shows up to
        /// Shown rows. Hot is the row under the cursor or the keyboard, or -1 when there is none.
        /// </summary>
        private sealed class ListSurface : Control
        {
            private const int ThumbWidth = 4;

            private readonly DarkDropDown _owner;
            /// <summary>
            /// Index of the topmost visible row, kept between 0 and Count - Shown.
            /// </summary>
            private int _first;
            public int Hot = -1;

            public ListSurface(DarkDropDown owner)
            {
                _owner = owner;
                DoubleBuffered = true;
                BackColor = DarkTheme.Menu;
            }

            private int Count { get { return _owner.Items.Count; } }
            private int Shown { get { return Math.Min(Count, MaxVisibleRows); } }

            public void ScrollTo(int index)
            {
                // Centres the index in the window. With 20 items and 8 shown, index 10 gives
                // min(6, 12) = 6, and index 19 clamps to 12. An index of -1 gives 0.
                _first = Math.Max(0, Math.Min(index - Shown / 2, Count - Shown));
                Invalidate();
            }

            public void Scroll(int rows)
            {
                // Clamped like ScrollTo; at either end the window does not move and nothing
                // repaints.
                int first = Math.Max(0, Math.Min(_first + rows, Count - Shown));
                if (first == _first) return;
                _first = first;
                Point cursor = PointToClient(Cursor.Position);
                // The hot row is worked out again from the cursor's position, because the cursor
                // stays still while the rows move under it.
                if (ClientRectangle.Contains(cursor)) Hot = RowAt(cursor.Y);   // el cursor no se mueve al rodar
                Invalidate();
            }

            public void MoveHot(int step)
            {
                // With no hot row, the step starts from the selection: with nothing hot, selection
                // 4 and step +1, Hot becomes 5. The result is clamped to the list.
                Hot = Math.Max(0, Math.Min((Hot < 0 ? _owner._selectedIndex : Hot) + step, Count - 1));
                // The window scrolls only as far as needed: with 8 shown and _first 0, Hot 8 sets
                // _first to 1.
                if (Hot < _first) _first = Hot;
                else if (Hot >= _first + Shown) _first = Hot - Shown + 1;
                Invalidate();
            }

            private int RowAt(int y)
            {
                // E.g. y = 50 with _first 3 gives 3 + 50 / 22 = 5. Points above the list, below
                // the last shown row or past the item count give -1.
                int row = _first + y / RowHeight;
                return y < 0 || y >= Shown * RowHeight || row >= Count ? -1 : row;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                int row = RowAt(e.Y);
                if (row != Hot) { Hot = row; Invalidate(); }
                base.OnMouseMove(e);
            }

            protected override void OnMouseLeave(EventArgs e) { Hot = -1; Invalidate(); base.OnMouseLeave(e); }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                Scroll(e.Delta > 0 ? -1 : 1);
                base.OnMouseWheel(e);
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                int row = RowAt(e.Y);
                // A choice is made on mouse-up, with the left button, and only over a real row.
                if (e.Button == MouseButtons.Left && row >= 0) _owner.Choose(row);
                base.OnMouseUp(e);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                var g = e.Graphics;
                g.Clear(DarkTheme.Menu);
                // The scrollbar appears only when there are more items than rows, and it narrows
                // the rows by ThumbWidth + 2 px.
                bool scrollbar = Count > Shown;
                int rowsRight = scrollbar ? Width - ThumbWidth - 2 : Width;
                for (int i = _first; i < Math.Min(Count, _first + Shown); i++)
                {
                    var bounds = new Rectangle(0, (i - _first) * RowHeight, rowsRight, RowHeight);
                    bool hot = i == Hot;
                    if (hot) using (var brush = new SolidBrush(DarkTheme.Blue))
                            g.FillRectangle(brush, bounds);
                    DrawRow(g, _owner.Items[i], bounds, hot);
                }
                if (!scrollbar) return;
                // The thumb is proportional. With a height of 176, 20 items, 8 shown and _first 6,
                // the size is 176 × 8 / 20 = 70.4 and the top is 176 × 6 / 20 = 52.8.
                float thumbSize = (float)Height * Shown / Count;
                float thumbTop = (float)Height * _first / Count;
                // The thumb is inset by 1 px at the top and bottom.
                DarkTheme.FillRounded(g, new RectangleF(Width - ThumbWidth - 1, thumbTop + 1,
                    ThumbWidth, thumbSize - 2), 2f, DarkTheme.ControlBorder);
            }
        }
    }
}
