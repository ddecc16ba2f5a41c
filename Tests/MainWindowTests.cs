/*
 * Builds the main window from the same three services the app passes it, with a device already
 * linked in the shared settings, and checks that showing it does not throw.
 */
using System;
using System.Threading;
using Gallaren.Ets.Telemetry.Server.Properties;
using Gallaren.Ets.Telemetry.Server.Services;
using Gallaren.Ets.Telemetry.Server.Ui;
using NUnit.Framework;

namespace Tests
{
    // The main window as the start builds it, shown under Xvfb (build.sh runs the tests there).
    public class MainWindowTests
    {
        /// <summary>
        /// WinForms needs a single-threaded apartment thread to create and show a form.
        /// </summary>
        [Test, Apartment(ApartmentState.STA)]
        public void OpensWithADeviceAlreadyLinked()
        {
            var devices = new LinkedDeviceStore(Settings.Default);
            devices.Link("phone-shown", "Pixel", "direct");
            var pairing = new PairingSessionService("http://localhost:1", "pc", 1, () => new string[0], TimeSpan.FromMinutes(1));
            using (var presence = new PresenceClient("http://localhost:1", Settings.Default, devices, pairing, () => new string[0], 1))
            using (var form = new MainForm(pairing, devices, presence))
                Assert.DoesNotThrow(form.Show);
        }
    }
}
