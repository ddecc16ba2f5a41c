/*
 * Shows the paired devices as a scrolling stack of fixed-height rows and keeps them current from
 * repeated status updates. Update compares the incoming device ids, in order, with the rows it
 * already has: when they match, each row refreshes in place; otherwise every row is disposed and
 * rebuilt. ListPanel moves one tall content panel by a clamped offset and draws its own thumb,
 * which can be dragged, paged or wheeled. Each DeviceRow caches its last state so that unchanged
 * polls touch nothing, and a remove click only raises RemoveRequested with that row's id.
 */
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace Gallaren.Ets.Telemetry.Server.Ui
{
    public sealed class LinkedDevicesCard : Card
    {
        /// <summary>
        /// Rows are stacked on a 39 px pitch (33 + 6), so three devices need 3 * 39 - 6 = 111 px of
        /// content with no trailing gap.
        /// </summary>
        private const int RowHeight = 33;
        private const int RowGap = 6;
        private readonly TooltipPanel _tooltip;
        /// <summary>
        /// The card never removes a row itself; the row disappears only when a later Update call
        /// receives a list without that id.
        /// </summary>
        public event Action<string> RemoveRequested;
        private readonly Label _title = new Label
        {
            AutoSize = true,
            Font = DarkTheme.Title,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Location = new Point(16, 14)
        };
        private readonly Label _count = new Label
        {
            AutoSize = true,
            Font = DarkTheme.Body,
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent
        };
        private readonly Label _empty = new Label
        {
            AutoSize = true,
            Font = DarkTheme.Body,
            ForeColor = DarkTheme.TextMuted,
            BackColor = Color.Transparent,
            Location = new Point(16, 50)
        };
        /// <summary>
        /// Starts hidden and shares the area below the title with _empty; Update shows exactly one
        /// of the two, depending on whether the device count is zero.
        /// </summary>
        private readonly ListPanel _list = new ListPanel
        {
            BackColor = DarkTheme.Card,
            Location = new Point(16, 44),
            Visible = false
        };
        /// <summary>
        /// Kept in the same order as the device list of the last rebuild, because Update compares
        /// ids position by position.
        /// </summary>
        private readonly List<DeviceRow> _rows = new List<DeviceRow>();
        public LinkedDevicesCard(TooltipPanel tooltip)
        {
            _tooltip = tooltip;
            Controls.AddRange(new Control[] { _title, _count, _empty, _list });
            // Scrolled fires only when the offset really changes, and the rows under an open
            // tooltip have then moved.
            _list.Scrolled += () => _tooltip.HideFrom(null);
            // Rows refresh their own texts too, since the remove button's label affects where
            // their status and rate labels can go.
            ApplyTexts();
        }
        public void ApplyTexts()
        {
            _title.Text = L.Get("devices.title");
            _empty.Text = L.Get("devices.empty");
            foreach (var row in _rows) row.ApplyTexts();
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The list keeps 16 px side margins and a 14 px bottom margin. Resizing it first runs
            // ListPanel.OnResize, which sets Content.Width (narrowed by the gutter when
            // scrolling), so the rows read the new width.
            _list.Size = new Size(Width - 32, Height - _list.Top - 14);
            foreach (var row in _rows) row.Width = _list.Content.Width;
            // The count label sizes itself to its text, so its left edge is recomputed to keep it
            // right-aligned 16 px from the edge.
            _count.Location = new Point(Width - 16 - _count.Width, 16);
        }
        /// <summary>
        /// Rebuilds the list only when the set of devices changes; otherwise each
        /// row refreshes its own labels. Reconstructing the whole list on every
        /// status poll would produce visible flicker.
        /// </summary>
        public void Update(List<LinkedDevice> devices, IReadOnlyDictionary<string, ThroughputMeter> throughput)
        {
            _count.Text = L.Get("devices.count", devices.Count);
            _count.Location = new Point(Width - 16 - _count.Width, 16);
            _empty.Visible = devices.Count == 0;
            _list.Visible = devices.Count > 0;
            // Only an identical id sequence counts as the same set: [A, B] against [B, A] rebuilds
            // all rows, even though no device was added or removed.
            var sameSet = devices.Count == _rows.Count;
            for (int i = 0; sameSet && i < devices.Count; i++)
                sameSet = _rows[i].DeviceId == devices[i].DeviceId;
            if (sameSet)
            {
                for (int i = 0; i < devices.Count; i++)
                    _rows[i].Update(devices[i], Meter(throughput, devices[i]));
                return;
            }
            _list.Content.SuspendLayout();
            // Hidden before the rows are disposed, because the tooltip may be showing for an info
            // icon inside one of them.
            _tooltip.HideFrom(null);
            foreach (var row in _rows) row.Dispose();
            _rows.Clear();
            _list.Content.Controls.Clear();
            // Max(0) keeps an empty list at height 0 instead of -6.
            _list.SetContentHeight(Math.Max(0, devices.Count * (RowHeight + RowGap) - RowGap));
            int top = 0;
            foreach (var device in devices)
            {
                // The foreach variable is captured fresh on each pass, so every row reports its
                // own id. RemoveRequested is read at click time, so handlers added later are still
                // called.
                var row = new DeviceRow(device.DeviceId, _list.Content.Width, _tooltip, () => RemoveRequested?.Invoke(device.DeviceId));
                row.Update(device, Meter(throughput, device));
                row.Location = new Point(0, top);
                _rows.Add(row);
                _list.Content.Controls.Add(row);
                top += RowHeight + RowGap;
            }
            _list.Content.ResumeLayout();
        }
        /// <summary>
        /// A device without a meter gets null, and its row then shows no rate text.
        /// </summary>
        private static ThroughputMeter Meter(IReadOnlyDictionary<string, ThroughputMeter> throughput, LinkedDevice device)
            => throughput.TryGetValue(device.DeviceId, out var meter) ? meter : null;
        /// <summary>
        /// Converts to KiB per second with one decimal in the current culture, e.g. 1536 bytes/s
        /// gives "1.5".
        /// </summary>
        private static string Rate(double bytesPerSecond) => (bytesPerSecond / 1024.0).ToString("0.0");
        /// <summary>
        /// DateTime subtraction ignores Kind, so the argument must already be UTC. A future time
        /// yields a negative age and reads as "just now". Counts are truncated: 90 minutes gives 1
        /// hour, 20 days gives 2 weeks, 70 days gives 2 months.
        /// </summary>
        private static string RelativeTime(DateTime utc)
        {
            var age = DateTime.UtcNow - utc;
            if (age < TimeSpan.FromMinutes(1)) return L.Get("time.just_now");
            if (age < TimeSpan.FromHours(1)) return L.Get("time.minutes_ago", (int)age.TotalMinutes);
            if (age < TimeSpan.FromDays(1)) return L.Get("time.hours_ago", (int)age.TotalHours);
            if (age < TimeSpan.FromDays(2)) return L.Get("time.yesterday");
            if (age < TimeSpan.FromDays(14)) return L.Get("time.days_ago", (int)age.TotalDays);
            if (age < TimeSpan.FromDays(60)) return L.Get("time.weeks_ago", (int)(age.TotalDays / 7));
            return L.Get("time.months_ago", (int)(age.TotalDays / 30));
        }
        /// <summary>
        /// VS-style vertical scroller: rows live in a tall content panel offset by
        /// the scroll position and clipped to this panel. True child offsetting
        /// (rather than HWND scrolling) so a mid-row sliver reads as "there is
        /// more below" exactly like the editor it imitates.
        /// </summary>
        private sealed class ListPanel : Panel
        {
            private const int ThumbWidth = 4;
            /// <summary>
            /// Width kept free on the right for the thumb while the content scrolls; the thumb
            /// itself sits at x = Width - 5.
            /// </summary>
            private const int Gutter = 12;
            private const int MinThumbHeight = 20;
            public readonly Panel Content = new Panel { BackColor = DarkTheme.Card };
            private int _contentHeight;
            /// <summary>
            /// Always kept between 0 and MaxOffset by ScrollTo.
            /// </summary>
            private int _offset;
            private bool _hot;
            /// <summary>
            /// -1 means no drag is in progress; otherwise it holds the distance from the thumb's
            /// top to the point where it was pressed.
            /// </summary>
            private float _grab = -1f;
            public event Action Scrolled;
            public ListPanel()
            {
                DoubleBuffered = true;
                ResizeRedraw = true;
                Controls.Add(Content);
            }
            private bool Scrolls => _contentHeight > Height;
            private int MaxOffset => Math.Max(0, _contentHeight - Height);
            public void SetContentHeight(int height)
            {
                _contentHeight = height;
                // Re-clamps the offset, because a shorter content or a taller panel can lower
                // MaxOffset below the current offset.
                Content.Size = new Size(Width - (Scrolls ? Gutter : 0), height);
                ScrollTo(_offset);
            }
            private void ScrollTo(int offset)
            {
                offset = Math.Max(0, Math.Min(offset, MaxOffset));
                var changed = offset != _offset;
                _offset = offset;
                Content.Top = -offset;
                // Repaints on every call so the thumb follows, but raises Scrolled only on a real
                // change.
                Invalidate();
                if (changed) Scrolled?.Invoke();
            }
            private RectangleF Thumb()
            {
                // Only meaningful while Scrolls is true. With a height of 100 and content of 400,
                // the thumb is 25 tall and MaxOffset is 300; an offset of 150 puts its top at 75 *
                // 150 / 300 = 37.5.
                float thumbHeight = Math.Max(MinThumbHeight, Height * (float)Height / _contentHeight);
                float travel = MaxOffset == 0 ? 0 : (Height - thumbHeight) * _offset / MaxOffset;
                return new RectangleF(Width - ThumbWidth - 1, travel, ThumbWidth, thumbHeight);
            }
            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                SetContentHeight(_contentHeight);
            }
            private void SetHot(Point cursor)
            {
                // Hot means the cursor is in the gutter column and within the thumb's vertical
                // span.
                var hot = Scrolls && cursor.X >= Width - Gutter && cursor.X < Width
                    && cursor.Y >= Thumb().Top && cursor.Y <= Thumb().Bottom;
                if (hot == _hot) return;
                _hot = hot;
                Invalidate();
            }
            protected override void OnMouseWheel(MouseEventArgs e)
            {
                // Each 120 wheel units move one row pitch in integer math: a full notch moves 39
                // px, and a 40-unit smooth step moves 13 px. Positive delta scrolls up.
                ScrollTo(_offset - e.Delta * (RowHeight + RowGap) / 120);
                SetHot(e.Location);
                base.OnMouseWheel(e);
            }
            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left || !Scrolls) return;
                var thumb = Thumb();
                // A click above or below the thumb pages by one panel height; a click on it starts
                // a drag.
                if (e.Y < thumb.Top)
                    ScrollTo(_offset - Height);
                else if (e.Y > thumb.Bottom)
                    ScrollTo(_offset + Height);
                else
                    _grab = e.Y - thumb.Top;
            }
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (_grab >= 0 && Scrolls)
                    ScrollTo((int)Math.Round((e.Y - _grab) / (Height - Thumb().Height) * MaxOffset));
                SetHot(e.Location);
            }
            protected override void OnMouseCaptureChanged(EventArgs e)
            {
                base.OnMouseCaptureChanged(e);
                // Losing capture, as happens on button release, ends any drag; hover is then
                // rechecked where the cursor really is.
                _grab = -1f;
                SetHot(PointToClient(Cursor.Position));
                Invalidate();
            }
            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                // Painting still uses the drag color while _grab is set, even after the cursor
                // leaves.
                _hot = false;
                Invalidate();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                if (!Scrolls) return;
                var thumb = Thumb();
                // Shrunk by 1 px at each end; drawn brighter while hovered or dragged.
                thumb.Inflate(0, -1);
                DarkTheme.FillRounded(e.Graphics, thumb, 2, _hot || _grab >= 0 ? DarkTheme.TextMuted : DarkTheme.ControlBorder);
            }
        }
        private sealed class DeviceRow : Control
        {
            /// <summary>
            /// The key that LinkedDevicesCard.Update compares to decide between refreshing rows and
            /// rebuilding them.
            /// </summary>
            public readonly string DeviceId;
            private readonly TooltipPanel _tooltip;
            /// <summary>
            /// Kept so that LayoutRow can re-run Refresh with the last data after a resize or a
            /// text change.
            /// </summary>
            private LinkedDevice _device;
            private ThroughputMeter _meter;
            /// <summary>
            /// Both start false and feed the painted dot; Refresh compares them to decide when the
            /// row must repaint.
            /// </summary>
            private bool _connected;
            private bool _relay;
            private readonly Label _name = new Label
            {
                AutoSize = true,
                Font = DarkTheme.BodyBold,
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(28, 0)
            };
            private readonly Label _status = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Font = DarkTheme.Body,
                BackColor = Color.Transparent
            };
            private readonly Label _rate = new Label
            {
                AutoSize = false,
                AutoEllipsis = true,
                Font = DarkTheme.Body,
                ForeColor = DarkTheme.Amber,
                BackColor = Color.Transparent
            };
            private readonly DarkButton _remove = new DarkButton
            {
                Primary = false,
                Font = DarkTheme.Body,
                Radius = 6,
                AutoWidth = true,
                Height = 22,
                BackColor = DarkTheme.Row
            };
            private readonly InfoIcon _info = new InfoIcon
            {
                ForeColor = DarkTheme.Amber,
                Size = new Size(14, 14),
                BackColor = DarkTheme.Row,
                Visible = false
            };
            public DeviceRow(string deviceId, int width, TooltipPanel tooltip, Action remove)
            {
                DeviceId = deviceId;
                _tooltip = tooltip;
                DoubleBuffered = true;
                Size = new Size(width, RowHeight);
                BackColor = DarkTheme.Card;
                _remove.Click += (s, e) => remove();
                // Only the relay explanation has an info icon, and it is visible only on relay
                // rows.
                _info.MouseEnter += (s, e) => _tooltip.Show(_info, L.Get("devices.relay_tooltip"),
                    L.Get("menu.connection_help"), "https://help.example/connect-help");
                _info.MouseLeave += (s, e) => _tooltip.HideFrom(_info);
                Controls.AddRange(new Control[] { _name, _status, _rate, _remove, _info });
                ApplyTexts();
            }
            public void ApplyTexts()
            {
                _remove.Text = L.Get("devices.remove");
                LayoutRow();
            }
            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                LayoutRow();
            }
            private void LayoutRow()
            {
                // Pinned 10 px from the right edge. Refresh is then forced, since the widths of
                // the status and rate labels depend on the button's left edge. Before the first
                // Update there is no device, so nothing is refreshed.
                _remove.Location = new Point(Width - 10 - _remove.Width, 5);
                if (_device != null) Refresh(_device, _meter, force: true);
            }
            public void Update(LinkedDevice device, ThroughputMeter meter) => Refresh(device, meter, false);
            private void Refresh(LinkedDevice device, ThroughputMeter meter, bool force)
            {
                _device = device;
                _meter = meter;
                var connected = LinkedDeviceStore.IsConnected(device);
                // Relay only counts while connected; a disconnected device shows its last-seen
                // time whatever its last method was.
                var relay = connected && device.LastMethod == "relay";
                var status = connected
                    ? L.Get(relay ? "devices.connected_relay" : "devices.connected_direct")
                    : L.Get("devices.last_seen", RelativeTime(device.LastSeenAt));
                var rate = relay && meter != null
                    ? L.Get("devices.throughput", Rate(meter.UpBytesPerSecond), Rate(meter.DownBytesPerSecond))
                    : "";
                var name = device.Name ?? L.Get("devices.unnamed");
                // Unchanged polls return here. A relative time moving from "just now" to a minute
                // count is enough to pass through.
                if (!force && connected == _connected && relay == _relay
                    && status == _status.Text && rate == _rate.Text && name == _name.Text) return;
                // The labels repaint themselves when their text changes, but the dot is drawn by
                // the row, so a change of state must invalidate it.
                bool stateChanged = connected != _connected || relay != _relay;
                _connected = connected;
                _relay = relay;
                _name.Text = name;
                _name.Top = (RowHeight - _name.PreferredHeight) / 2;
                _status.Text = status;
                _status.ForeColor = connected ? (relay ? DarkTheme.Amber : DarkTheme.Green) : DarkTheme.TextMuted;
                _status.Height = _status.PreferredHeight;
                _status.Location = new Point(_name.Right + 10, (RowHeight - _status.Height) / 2);
                var availableEnd = _remove.Left - 10;
                // The status label is clamped between 20 px and the space left before the button,
                // less 20 px reserved for the info icon on relay rows.
                _status.Width = Math.Max(20, Math.Min(_status.PreferredWidth,
                    availableEnd - (relay ? 20 : 0) - _status.Left));
                // y = 9 centers the 14 px icon in the 33 px row ((33 - 14) / 2, truncated).
                _info.Location = new Point(_status.Right + 6, 9);
                _info.Visible = relay;
                _rate.Text = rate;
                // The rate takes whatever width remains before the button; Max(0) stops the width
                // from going negative on narrow rows.
                _rate.Bounds = new Rectangle(_info.Right + 4, _status.Top, Math.Max(0, availableEnd - _info.Right - 4), _status.Height);
                if (stateChanged || force) Invalidate();
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                // Clears to the card color outside the rounded row. The 8 px dot is vertically
                // centered, at 33 / 2 - 4 = 12.5, and uses the same color mapping as the status
                // text.
                e.Graphics.Clear(DarkTheme.Card);
                DarkTheme.FillRounded(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, RowHeight - 1),
                    8, DarkTheme.Row);
                DarkTheme.DrawDot(e.Graphics, 10, RowHeight / 2f - 4, 8,
                    _connected ? (_relay ? DarkTheme.Amber : DarkTheme.Green) : DarkTheme.DotIdle);
            }
        }
    }
}
