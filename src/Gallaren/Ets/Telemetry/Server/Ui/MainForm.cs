/*
 * The main window: the pairing panel beside the linked devices card, in the dark theme, with the
 * card's tooltip above both. Every second the card is refreshed with the tunnels' throughput and
 * the standby line is told whether the game runs and whether this window is in front.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Services;

namespace Gallaren.Ets.Telemetry.Server.Ui
{
    public sealed class MainForm : Form
    {
        public MainForm(PairingSessionService pairing, LinkedDeviceStore devices, PresenceClient presence)
        {
            Text = "Gallaren Telemetry Server";
            BackColor = DarkTheme.Window;
            ForeColor = DarkTheme.Text;
            ClientSize = new Size(860, 560);

            var tooltip = new TooltipPanel();
            var link = new LinkDevicePanel(pairing) { Location = new Point(16, 16), Size = new Size(400, 528) };
            var card = new LinkedDevicesCard(tooltip) { Location = new Point(432, 16), Size = new Size(412, 528) };
            card.RemoveRequested += devices.Remove;
            Controls.Add(tooltip);
            Controls.Add(link);
            Controls.Add(card);
            tooltip.BringToFront();

            // The card is shown and refreshed the same way.
            Action refresh = () => card.Update(devices.Sorted(), presence.SampleThroughput());
            var timer = new Timer { Interval = 1000 };
            timer.Tick += (s, e) =>
            {
                refresh();
                presence.UpdateStandby(true, Ets2ProcessHelper.IsEts2Running, ActiveForm == this ? WindowPresence.Front : WindowPresence.Background);
            };
            timer.Start();
            Shown += (s, e) => refresh();
            FormClosed += (s, e) => { timer.Dispose(); pairing.Cancel(); };
        }
    }
}
