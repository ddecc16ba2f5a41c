/*
 * The program's start: runs the setup steps not yet done, loads the settings, creates the pairing and device services and opens the
 * main window, which shows the pairing code and the linked devices, with the Dash Natal window beside it on the current sample. The local server the phone
 * pings runs on CloudConfig.Port while the window is open, and the presence client keeps the PC
 * reachable through the cloud's hub, relays and standby line; voice prompts play through WASAPI on
 * Windows and through the WAV-writing stand-in elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;
using Gallaren.Ets.Telemetry.Server.Controllers;
using Gallaren.Ets.Telemetry.Server.Data;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Properties;
using Gallaren.Ets.Telemetry.Server.Services;
using Gallaren.Ets.Telemetry.Server.Setup;
using Gallaren.Ets.Telemetry.Server.Ui;
using TalvaFen;

namespace Gallaren.Ets.Telemetry.Server
{
    public static class Program
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(Program));
        static readonly TimeSpan PairingTtl = TimeSpan.FromMinutes(10);

        [STAThread]
        public static void Main()
        {
            log4net.Config.BasicConfigurator.Configure();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var settings = Settings.Default;
            if (string.IsNullOrEmpty(settings.PcId))
            {
                settings.PcId = Guid.NewGuid().ToString("N");
                settings.Save();
            }

            foreach (var step in SetupManager.Steps) RunStep(step);

            var devices = new LinkedDeviceStore(settings);
            // This machine's IPv4 addresses on the network, read again for each code and handshake.
            Func<IReadOnlyList<string>> candidates = () => NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
                .Select(a => a.Address.ToString()).ToList();
            var pairing = new PairingSessionService(CloudConfig.ApiBaseUrl, settings.PcId, CloudConfig.Port, candidates, PairingTtl);
            IVoiceAudio audio = Environment.OSVersion.Platform == PlatformID.Win32NT ? new WasapiVoiceAudio() : (IVoiceAudio)new WavVoiceAudio();
            var voice = new VoiceEndpoints(devices, new VoiceCache(VoiceCache.DefaultRoot), audio);
            using (var server = new LocalServer(CloudConfig.Port, devices, pairing, voice))
            using (var presence = new PresenceClient(CloudConfig.ApiBaseUrl, settings, devices, pairing, candidates, CloudConfig.Port))
            {
                server.Start();
                presence.SetWanted(true);
                new ChristmasDashboard(() => Task.FromResult(LocalServer.CurrentSample()), SteamPersona.GetName).Show();
                Application.Run(new MainForm(pairing, devices, presence));
            }
        }

        // A failed step is logged and the start goes on.
        static void RunStep(ISetup step)
        {
            string name = step.GetType().Name;
            try
            {
                if (step.IsDone) { Log.Info("Setup " + name + ": done"); return; }
                step.Run();
                Log.Info("Setup " + name + ": ran");
            }
            catch (Exception e) { Log.Warn("Setup " + name + ": failed: " + e.Message); }
        }
    }
}
