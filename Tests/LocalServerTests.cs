/*
 * Pings /telemetry on a real LocalServer, reading the sample documents folder and a running game
 * process. Request headers choose what the answer adds: save values by path, log lines by pattern,
 * events after a seen mark, and named files with a line filter and a session and position cursor.
 * Each test links "phone-ping" and polls with Until, because parts of the answer only show up on
 * later pings.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Gallaren.Ets.Telemetry.Server;
using Gallaren.Ets.Telemetry.Server.Controllers;
using Gallaren.Ets.Telemetry.Server.Properties;
using Gallaren.Ets.Telemetry.Server.Services;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace Tests
{
    // The local server on a free port, with the sample home of run.sh copied into the Documents
    // folder (build.sh gives the tests a fresh $HOME), the sample telemetry file the build puts
    // beside the tests and the game stand-in running.
    public class LocalServerTests
    {
        LinkedDeviceStore _devices;
        LocalServer _server;
        HttpClient _http;
        string _home;
        System.Diagnostics.Process _game;

        [OneTimeSetUp]
        public void Start()
        {
            // Copies every file under sample into Documents, keeping relative paths and
            // overwriting, so the server finds the game's documents folder, its logs and its save
            // there.
            var sample = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../sample"));
            _home = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            foreach (var file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var to = Path.Combine(_home, file.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to, true);
            }
            // The game process is started from the stubs folder; its process id fills {gamePid} in
            // the file test.
            _game = System.Diagnostics.Process.Start(Path.Combine(sample, "../stubs/eurotrucks2"));

            int port = CloudLinkTests.FreePort();

            _devices = new LinkedDeviceStore(Settings.Default);
            // The pairing service gets a cloud address on port 1; only the local routes are used
            // in these tests.
            var pairing = new PairingSessionService("http://localhost:1", Settings.Default.PcId, port, () => new string[0], TimeSpan.FromMinutes(1));
            _server = new LocalServer(port, _devices, pairing, new VoiceEndpoints(_devices, new VoiceCache(Path.Combine(_home, "voice")), null));
            _server.Start();
            _http = new HttpClient { BaseAddress = new Uri("http://localhost:" + port) };
        }

        [OneTimeTearDown]
        public void Stop()
        {
            _server.Dispose();
            _game.Kill();
        }

        /// <summary>
        /// Sends one GET /telemetry. The device id goes in LocalServer.DeviceHeader when one is
        /// given, and the remaining arguments are read as name, value pairs.
        /// </summary>
        HttpResponseMessage Get(string device, params string[] headers)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "/telemetry");
            if (device != null) request.Headers.Add(LocalServer.DeviceHeader, device);
            for (int i = 0; i < headers.Length; i += 2) request.Headers.Add(headers[i], headers[i + 1]);
            return _http.SendAsync(request).Result;
        }

        /// <summary>
        /// Pings as phone-ping up to 50 times, 200 ms apart (about 10 s), until done holds. It
        /// returns the last answer even if done never held, so the asserts that follow report what
        /// was missing.
        /// </summary>
        JObject Until(Func<JObject, bool> done, params string[] headers)
        {
            JObject answer = null;
            for (int i = 0; i < 50 && (answer == null || !done(answer)); i++, Thread.Sleep(200))
                answer = JObject.Parse(Get("phone-ping", headers).Content.ReadAsStringAsync().Result);
            return answer;
        }

        [Test]
        public void PingCarriesTheStampedSampleSaveSnapshotSaveValuesNewLogLinesEventsAndBusJob()
        {
            _devices.Link("phone-ping", "Ping", "direct");
            // The profile header carries a hex profile id, the save header carries two paths split
            // by ';', the log header carries a URL-escaped regex, and the events header carries a
            // seen mark.
            string[] headers =
            {
                "X-TSGPS-Profile", "local/447269766572",
                "X-TSGPS-Save", "bank.money_account;vehicle.odometer",
                "X-TSGPS-Log", Uri.EscapeDataString("^\\d.*Delivered"),
                "X-TSGPS-Events-Seen", "42:0",
            };
            // Waits until both save values and the snapshot's job kind are present, since early
            // answers can lack them.
            var first = Until(a => a["save"]?["Values"] != null && a["save_snapshot"]?["job_kind"] != null, headers);

            Assert.That((string)first["telemetry"]["truck"]["model"], Is.EqualTo("R 2016"));
            Assert.That((string)first["save"]["Values"]["bank.money_account"], Is.EqualTo("184230"));
            Assert.That((string)first["save"]["Values"]["vehicle.odometer"], Is.EqualTo("120345"));
            // With the seen mark "42:0", both sample event entries come back.
            Assert.That(((JArray)first["events"]["Entries"]).Count, Is.EqualTo(2));
            Assert.That((string)first["bus_job"]["Id"], Is.EqualTo("bus.berlin_praha"));
            Assert.That((string)first["telemetry"]["gat_truck_evidence"]["signature"], Is.EqualTo("brand|scania"));
            Assert.That((string)first["save_snapshot"]["job_kind"], Is.EqualTo("freight_market"));
            Assert.That((string)first["save_snapshot"]["status"], Does.StartWith("snapshot_"));
            Assert.That(_devices.Get("phone-ping").LastMethod, Is.EqualTo("direct"));

            // The appended line matches ^\d.*Delivered, so a later answer must list it among its
            // log lines.
            File.AppendAllText(Path.Combine(_home, "Euro Truck Simulator 2", "game.log.txt"), "00:09:00.000 : Delivered Madeira\n");
            var later = Until(a => a["log"]?["Lines"]?.ToString().Contains("Delivered Madeira") == true, headers);
            Assert.That(later["log"]["Lines"].ToString(), Does.Contain("Delivered Madeira"));
        }

        [Test]
        public void AskedLogFileGivesItsMatchingLinesThenAppendedOnesThenANewSessionWhenReplaced()
        {
            _devices.Link("phone-ping", "Ping", "direct");
            // This path fills in the template below with the game process's id, so the server
            // resolves the template to this file.
            var log = Path.Combine(_home, "Euro Truck Simulator 2", "logs", "run_" + _game.Id + ".log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.WriteAllText(log, "alpha one\nbeta two\nalpha three\n");
            // The files header holds a name, the URL-escaped path template and a filter pattern,
            // separated by '|'.
            var ask = new[] { "X-TSGPS-Files", "run|" + Uri.EscapeDataString("{gameDocuments}/logs/run_{gamePid}.log") + "|alpha" };
            Func<JObject, string> lines = a => string.Join(",", a["files"]?["run"]?["Lines"] ?? new JArray());

            // Only lines containing "alpha" are returned; the lines helper joins them with commas.
            var first = Until(a => lines(a) == "alpha one,alpha three", ask);
            Assert.That(lines(first), Is.EqualTo("alpha one,alpha three"));
            Assert.That((bool)first["files"]["run"]["Exists"]);
            int session = (int)first["files"]["run"]["Session"];

            File.AppendAllText(log, "alpha four\n");
            // Files-Seen sends name:session:next from the first answer, so the next answer holds
            // only the lines added after that point.
            var seen = new[] { ask[0], ask[1], "X-TSGPS-Files-Seen", "run:" + session + ":" + first["files"]["run"]["Next"] };
            var later = Until(a => lines(a) == "alpha four", seen);
            Assert.That(lines(later), Is.EqualTo("alpha four"));
            Assert.That((int)later["files"]["run"]["Session"], Is.EqualTo(session));

            // Longer than the old file, so only its identity tells the two apart.
            File.Delete(log);
            File.WriteAllText(log, "alpha five, in a new file written under the same name\n");
            // With the same cursor, a file replaced under the same name is read from its start and
            // gets a different Session.
            var replaced = Until(a => lines(a).StartsWith("alpha five"), seen);
            Assert.That(lines(replaced), Is.EqualTo("alpha five, in a new file written under the same name"));
            Assert.That((int)replaced["files"]["run"]["Session"], Is.Not.EqualTo(session));
        }

        [Test]
        public void UnknownAndRemovedDevicesAreRefused()
        {
            // A request with no device header and one from an unknown device both get 403; a
            // linked device gets 200 until it is removed.
            Assert.That((int)Get(null).StatusCode, Is.EqualTo(403));
            Assert.That((int)Get("phone-nobody").StatusCode, Is.EqualTo(403));
            _devices.Link("phone-gone", "Gone", "direct");
            Assert.That((int)Get("phone-gone").StatusCode, Is.EqualTo(200));
            _devices.Remove("phone-gone");
            Assert.That((int)Get("phone-gone").StatusCode, Is.EqualTo(403));
        }
    }
}
