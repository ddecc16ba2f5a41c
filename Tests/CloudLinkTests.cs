/*
 * Drives pairing and relaying end to end. A cloud service process is started from Cloud.dll on a
 * free port, and the pairing service, presence client and local server are built against it once
 * for the whole fixture. The phone command of that same dll keeps its paired identity in a state
 * file, so a later "send" run uses what a "pair" run stored. All these objects share
 * Settings.Default, so linked and removed devices persist from one test to the next. The direct
 * /pair route and code expiry are also checked without the phone process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Gallaren.Ets.Telemetry.Server;
using Gallaren.Ets.Telemetry.Server.Controllers;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Properties;
using Gallaren.Ets.Telemetry.Server.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace Tests
{
    // The cloud stand-in runs as a process; the pairing service, the presence client and the
    // local server run here as the program's start joins them, and the stand-in's phone command
    // plays the phone.
    public class CloudLinkTests
    {
        /// <summary>
        /// Climbs four folders up from the test output folder to the built cloud assembly; both
        /// Start and Phone launch it through dotnet.
        /// </summary>
        static readonly string CloudDll = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs/Cloud/bin/Debug/net10.0/Cloud.dll"));
        string _cloud, _phoneState;
        int _port;
        Process _service;
        LinkedDeviceStore _devices;
        PairingSessionService _pairing;
        LocalServer _server;
        PresenceClient _presence;

        /// <summary>
        /// Binds port 0 so the OS assigns a free loopback port, reads the number and releases the
        /// listener, so the caller can bind it afterwards; LocalServerTests uses it too.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [OneTimeSetUp]
        public void Start()
        {
            _cloud = "http://localhost:" + FreePort();
            // GetTempFileName creates an empty file; its path is given to every phone run as
            // PHONE_STATE, which lets "send" read the pairing that "pair" wrote.
            _phoneState = Path.GetTempFileName();
            _service = Process.Start(new ProcessStartInfo("dotnet", "\"" + CloudDll + "\" --urls " + _cloud) { UseShellExecute = false });
            // Polls /ping up to 100 times, 100 ms apart (about 10 s). .Result wraps connection
            // failures in AggregateException, which is swallowed while the process is still
            // starting. Setup carries on even if the service never answers, and the later waits
            // then fail.
            using (var http = new HttpClient())
                for (int i = 0; i < 100; i++, Thread.Sleep(100))
                    try { if (http.GetAsync(_cloud + "/ping").Result.IsSuccessStatusCode) break; } catch (AggregateException) { }

            // The PC id is created only when missing and is kept in Settings.Default, so every
            // test here and the pairing service use the same id.
            if (string.IsNullOrEmpty(Settings.Default.PcId)) Settings.Default.PcId = Guid.NewGuid().ToString("N");
            _port = FreePort();
            _devices = new LinkedDeviceStore(Settings.Default);
            // The delegate offers no local addresses, and a code lives one minute.
            _pairing = new PairingSessionService(_cloud, Settings.Default.PcId, _port, () => new string[0], TimeSpan.FromMinutes(1));
            // The server has to be listening on this port before presence connects, because
            // relayed phone requests are forwarded to it.
            _server = new LocalServer(_port, _devices, _pairing, new VoiceEndpoints(_devices, new VoiceCache(Path.GetTempPath()), null));
            _server.Start();
            _presence = new PresenceClient(_cloud, Settings.Default, _devices, _pairing, () => new string[0], _port);
            // SetWanted(true) starts the presence connection; tests wait on IsConnected instead of
            // assuming it is already up.
            _presence.SetWanted(true);
        }

        [OneTimeTearDown]
        public void Stop()
        {
            // The presence client and the server are disposed before the cloud process is killed.
            _presence.Dispose();
            _server.Dispose();
            _service.Kill();
        }

        (int, string) Phone(params string[] args)
        {
            // Each argument is wrapped in quotes so that a value with spaces, such as "Relay
            // phone", arrives as a single argument. Output and error text are joined and returned,
            // so the asserts can print them on failure.
            var start = new ProcessStartInfo("dotnet", "\"" + CloudDll + "\" phone " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["CLOUD_API_BASE_URL"] = _cloud;
            start.EnvironmentVariables["PHONE_STATE"] = _phoneState;
            using (var phone = Process.Start(start))
            {
                string output = phone.StandardOutput.ReadToEnd() + phone.StandardError.ReadToEnd();
                phone.WaitForExit();
                return (phone.ExitCode, output);
            }
        }

        /// <summary>
        /// Builds a pairing proof: HMAC-SHA256 keyed by the code's secret over the UTF-8 device id
        /// followed by the raw nonce bytes, then encoded as base64url. The /pair route and
        /// TryComplete are checked against proofs built this way.
        /// </summary>
        static string Proof(byte[] secret, string deviceId, byte[] nonce) =>
            Crypto.Base64Url(Crypto.HmacSha256(secret, Crypto.Concat(Encoding.UTF8.GetBytes(deviceId), nonce)));

        [Test]
        public void PhonePairsByCodeThroughTheRelayAndItsRequestsReachTheLocalServerUntilRemoved()
        {
            // Waits up to about 10 s for the relay connection before making a code, since the
            // phone reaches this PC only through the cloud.
            for (int i = 0; i < 100 && !_presence.IsConnected; i++) Thread.Sleep(100);
            Assert.That(_presence.IsConnected);
            _pairing.GenerateAsync().Wait();
            Assert.That(_pairing.State, Is.EqualTo(PairingState.Active));

            // The phone redeems the live code through the cloud; exit code 0 means pairing worked,
            // and otherwise the output is shown.
            var (paired, pairOutput) = Phone("pair", _pairing.Current.Code, "Relay phone");
            Assert.That(paired, Is.EqualTo(0), pairOutput);
            var device = _devices.Sorted().Find(d => d.Name == "Relay phone");
            Assert.That(device?.DeviceKey, Is.Not.Null);

            // The request travels phone → cloud → presence client → local server. The evidence key
            // in the answer shows the server's stamping ran, and the device's LastMethod becomes
            // "relay".
            var (sent, answer) = Phone("send", "GET", "/telemetry");
            Assert.That(sent, Is.EqualTo(0), answer);
            Assert.That(answer, Does.Contain("\"gat_truck_evidence\""));
            Assert.That(_devices.Get(device.DeviceId).LastMethod, Is.EqualTo("relay"));

            // After removal the same phone state is refused, so the next send exits with a
            // non-zero code.
            _devices.Remove(device.DeviceId);
            Assert.That(Phone("send", "GET", "/telemetry").Item1, Is.Not.EqualTo(0));
        }

        [Test]
        public void PairRouteTakesOnlyTheLiveCodesProofAndOnlyOnce()
        {
            // Generating again replaces any code left by an earlier test. The same nonce is used
            // for all three posts below.
            _pairing.GenerateAsync().Wait();
            var secret = _pairing.Current.Secret;
            var nonce = Crypto.RandomBytes(16);
            string Body(string proof) => JsonConvert.SerializeObject(new { device_id = "lan-phone", device_name = "LAN", proof, nonce = Crypto.Base64Url(nonce) });
            using (var http = new HttpClient())
            {
                HttpResponseMessage Pair(string proof) => http.PostAsync("http://localhost:" + _port + "/pair", new StringContent(Body(proof))).Result;

                // A proof made with a different secret gets 403 and does not use up the code,
                // because the next post still succeeds.
                Assert.That((int)Pair(Proof(new byte[32], "lan-phone", nonce)).StatusCode, Is.EqualTo(403));
                var ok = Pair(Proof(secret, "lan-phone", nonce));
                Assert.That((int)ok.StatusCode, Is.EqualTo(200));
                Assert.That(_pairing.State, Is.EqualTo(PairingState.Done));
                // The 200 body carries "env", an envelope sealed with the code's secret. Opening
                // it yields the device key in base64url, which must equal the key the store now
                // holds for "lan-phone".
                var env = (string)JObject.Parse(ok.Content.ReadAsStringAsync().Result)["env"];
                var key = Crypto.FromBase64Url((string)JObject.Parse(Crypto.OpenEnvelope(secret, env))["key"]);
                Assert.That(_devices.GetKey("lan-phone"), Is.EqualTo(key));
                // Replaying the proof that was just accepted gets 403, since the code is Done
                // after one use.
                Assert.That((int)Pair(Proof(secret, "lan-phone", nonce)).StatusCode, Is.EqualTo(403));
            }
        }

        [Test]
        public void ExpiredCodeIsRefused()
        {
            // A separate service with a 300 ms code lifetime. Sleeping 600 ms, twice that
            // lifetime, lets the code expire without touching the fixture's one-minute code.
            using (var pairing = new PairingSessionService(_cloud, "pc", _port, () => new string[0], TimeSpan.FromMilliseconds(300)))
            {
                pairing.GenerateAsync().Wait();
                var secret = pairing.Current.Secret;
                Thread.Sleep(600);
                Assert.That(pairing.State, Is.EqualTo(PairingState.Expired));
                var nonce = Crypto.RandomBytes(16);
                // Even a correct proof for the expired code is refused.
                Assert.That(pairing.TryComplete("late", Proof(secret, "late", nonce), Crypto.Base64Url(nonce), out _), Is.False);
            }
        }
    }
}
