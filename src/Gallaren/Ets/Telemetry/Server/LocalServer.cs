/*
 * The local server the phone pings, directly on the LAN or through a relay tunnel's loopback
 * streams: the framework's HttpListener on http://+:{port}/. Every answer is JSON.
 *   GET  /telemetry       the current sample with its truck evidence and save snapshot, plus what
 *                         the request's X-TSGPS-* headers ask for
 *   POST /pair            { device_id, device_name, proof, nonce } -> { pc_id, env }, env sealed
 *                         with the pairing secret and holding { key }, the device's link key
 *   POST /unlink          { proof, nonce }, for the device the header names
 *   POST /voice/hello, /voice/clips, /voice/play, /voice/stop, /voice/effect   (VoiceEndpoints)
 * Every route but /pair needs the X-TSGPS-Device header to name a linked device, which it touches
 * as seen by relay or directly; anything else gets 403 not_linked. A poll thread feeds the game's
 * log to GameLogFilter and polls FileLines.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallaren.Ets.Telemetry.Server.Controllers;
using Gallaren.Ets.Telemetry.Server.Data;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Services;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCSSdkClient;
using SCSSdkClient.Object;
using TalvaFen;

namespace Gallaren.Ets.Telemetry.Server
{
    /// <summary>
    /// Owns the HttpListener, the poll thread and the game-log offset. The Accept loop hands each
    /// request to its own task, and every route answers through VoiceReply, so status codes and
    /// JSON writing are shared. Dispose ends both loops through _stopped.
    /// </summary>
    public sealed class LocalServer : IDisposable
    {
        /// <summary>
        /// Read on every route except /pair; its value is the device id looked up in
        /// LinkedDeviceStore.
        /// </summary>
        public const string DeviceHeader = "X-TSGPS-Device";
        const string GameLogName = "game.log.txt";
        /// <summary>
        /// Pause between poll passes, so the log and file lines are checked about twice a second.
        /// </summary>
        const int PollMs = 500;

        static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Null members are left out of every answer, so a null section of the telemetry answer is
        /// omitted instead of sent as null.
        /// </summary>
        static readonly JsonSerializerSettings AnswerSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        /// <summary>
        /// Static, so one reader serves all requests on all threads.
        /// </summary>
        static readonly SaveGameReader SaveSnapshots = new SaveGameReader();

        readonly HttpListener _listener = new HttpListener();
        readonly LinkedDeviceStore _devices;
        readonly PairingSessionService _pairing;
        readonly VoiceEndpoints _voice;
        /// <summary>
        /// Volatile, so the Accept and Poll loops on other threads see the value Dispose writes.
        /// </summary>
        volatile bool _stopped;
        /// <summary>
        /// Byte offset in the game log just past the last complete line already handed on; only the
        /// poll thread uses it.
        /// </summary>
        long _logRead;

        public LocalServer(int port, LinkedDeviceStore devices, PairingSessionService pairing, VoiceEndpoints voice)
        {
            // The "+" host takes every host name on the port, so both LAN requests and tunnel
            // loopback requests arrive here.
            _listener.Prefixes.Add("http://+:" + port + "/");
            _devices = devices;
            _pairing = pairing;
            _voice = voice;
        }

        public void Start()
        {
            // The listener must be started before Accept calls GetContextAsync, which otherwise
            // throws; the save watcher starts before any /telemetry request can reach it.
            _listener.Start();
            SaveWatcher.Start();
            // A background thread, so it does not keep the process alive.
            new Thread(Poll) { IsBackground = true, Name = "LocalServerPoll" }.Start();
            Task.Run(Accept);
        }

        public void Dispose()
        {
            // The flag is set before Close, so the exception Close causes in GetContextAsync is
            // treated as a stop.
            _stopped = true;
            _listener.Close();
        }

        async Task Accept()
        {
            while (!_stopped)
            {
                HttpListenerContext context;
                // Closing the listener makes the pending GetContextAsync throw; the filter returns
                // quietly only when stopping, and any other exception propagates out of Accept.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) when (_stopped) { return; }
                // Not awaited, so a slow request does not hold up the next accept; Handle catches
                // its own routing errors.
                _ = Task.Run(() => Handle(context));
            }
        }

        /// <summary>
        /// Reads the body as UTF-8, routes it, and writes the reply's status with its body as JSON;
        /// an exception while reading or routing becomes 500 server_error.
        /// </summary>
        void Handle(HttpListenerContext context)
        {
            VoiceReply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                reply = Route(context.Request, body);
            }
            catch (Exception e)
            {
                Log.Warn("Request " + context.Request.Url.AbsolutePath + " failed", e);
                reply = VoiceReply.Error(500, "server_error");
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply.Body, AnswerSettings));
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = "application/json";
            // The length comes from the encoded bytes and is set before the output stream is
            // opened.
            context.Response.ContentLength64 = bytes.Length;
            // Disposing the output stream completes the response.
            using (var output = context.Response.OutputStream) output.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// /pair is the only route answered before the device check, because a pairing device has
        /// no link yet.
        /// </summary>
        VoiceReply Route(HttpListenerRequest request, string body)
        {
            // TrimEnd lets "/telemetry/" match "/telemetry"; AbsolutePath does not include the
            // query string.
            string path = request.Url.AbsolutePath.TrimEnd('/');
            if (path == "/pair") return Pair(body);

            string deviceId = request.Headers[DeviceHeader];
            // A request passes only if it has the header, the store holds an entry with a device
            // key, and the device is not marked removed; anything else gets 403 not_linked before
            // any handler runs.
            if (deviceId == null || _devices.Get(deviceId)?.DeviceKey == null || _devices.IsRemoved(deviceId))
                return VoiceReply.Error(403, "not_linked");
            // Marks the device as seen, with "relay" when the remote endpoint is a tunnel stream
            // and "direct" otherwise.
            _devices.Touch(deviceId, null, RelayTunnelClient.IsTunnelEndpoint(request.RemoteEndPoint?.ToString()) ? "relay" : "direct");

            switch (path)
            {
                // AppRequest reads the request's X-TSGPS-* headers through this name lookup.
                case "/telemetry": return Telemetry(AppRequest.From(deviceId, name => request.Headers[name]));
                case "/unlink":
                    // Parses the same body shape as /pair; bad JSON gives null, which answers 403
                    // bad_proof just like a rejected proof.
                    var unlink = Parse(body);
                    return unlink != null && _devices.Unlink(deviceId, unlink.Proof, unlink.Nonce)
                        ? VoiceReply.Ok(new { ok = true }) : VoiceReply.Error(403, "bad_proof");
                case "/voice/hello": return _voice.Hello(deviceId, body);
                case "/voice/clips": return _voice.Clips(deviceId, body);
                case "/voice/play": return _voice.Play(deviceId, body);
                case "/voice/stop": return _voice.Stop(deviceId, body);
                case "/voice/effect": return _voice.Effect(deviceId, body);
                default: return VoiceReply.Error(404, "not_found");
            }
        }

        // The pairing code's secret proves the device; the link key goes back sealed with it.
        VoiceReply Pair(string body)
        {
            var pair = Parse(body);
            // A missing device_id or a proof that TryComplete rejects both give 403. On success,
            // TryComplete gives the pairing secret that seals the reply.
            if (pair?.DeviceId == null || !_pairing.TryComplete(pair.DeviceId, pair.Proof, pair.Nonce, out var secret))
                return VoiceReply.Error(403, "bad_proof");
            // Link returns the device's link key and records the "direct" path.
            var key = _devices.Link(pair.DeviceId, pair.DeviceName, "direct");
            // The link key goes back base64url-encoded inside an envelope sealed with the pairing
            // secret.
            return VoiceReply.Ok(new
            {
                pc_id = _devices.PcId,
                env = Crypto.SealEnvelope(secret, JsonConvert.SerializeObject(new { key = Crypto.Base64Url(key) })),
            });
        }

        // The current sample as the phone and the Dash Natal window get it, its truck evidence stamped in.
        public static JObject CurrentSample() => Stamped(ScsTelemetryDataReader.Instance.Sample(TimeSpan.FromMilliseconds(100)));

        /// <summary>
        /// A null sample stays null. Otherwise the SDK object is serialized to JSON and parsed into
        /// the canonical JObject, which TruckModelEvidence then stamps in place.
        /// </summary>
        static JObject Stamped(SCSTelemetry sample)
        {
            if (sample == null) return null;
            var telemetry = TelemetryCanonical.ParseObject(JsonConvert.SerializeObject(sample));
            TruckModelEvidence.Stamp(telemetry);
            return telemetry;
        }

        /// <summary>
        /// Returns 503 no_telemetry when no sample arrives within 100 ms. Each Asked call runs
        /// before the reads in the answer, so every source sees this request's asks first.
        /// </summary>
        static VoiceReply Telemetry(AppRequest ask)
        {
            var sample = ScsTelemetryDataReader.Instance.Sample(TimeSpan.FromMilliseconds(100));
            if (sample == null) return VoiceReply.Error(503, "no_telemetry");
            string game = GameOf(sample);
            var telemetry = Stamped(sample);

            SaveWatcher.Asked(ask, SaveDir(ask, game));
            GameLogFilter.Asked(ask);
            FileLines.Asked(ask);
            // save_snapshot waits synchronously on ReadAsync through .Result, and events use
            // session 0 when the request names none.
            return VoiceReply.Ok(new
            {
                telemetry,
                save_snapshot = SaveSnapshots.ReadAsync(telemetry).Result,
                save = SaveWatcher.ReadFor(ask),
                save_failed = SaveWatcher.FailedReadFor(ask),
                log = GameLogFilter.LinesFor(ask),
                files = FileLines.LinesFor(ask),
                events = EventLogReader.Instance.Read(ask.EventsSession ?? 0, ask.EventsSeq),
                bus_job = BusJobBlockReader.ToBusJob(BusJobBlockReader.Instance.Read(), null),
            });
        }

        /// <summary>
        /// A null sample counts as "ets2", so polling still uses the Euro Truck Simulator 2 folder
        /// when no telemetry arrives.
        /// </summary>
        static string GameOf(SCSTelemetry sample) => sample?.Game == SCSGame.Ats ? "ats" : "ets2";

        // The save folder of the profile the phone's settings scope to; none without a profile.
        static string SaveDir(AppRequest ask, string game)
        {
            // For example, a steam profile "ABCD" in ATS gives Documents/American Truck
            // Simulator/steam_profiles/ABCD/save; any other ProfileType uses "profiles" instead.
            return ask.ProfileId == null ? null : Path.Combine(GameProfileScanner.GetDocumentsRoot(game),
                ask.ProfileType == "steam" ? "steam_profiles" : "profiles", ask.ProfileId, "save");
        }

        /// <summary>
        /// Runs until Dispose. Each pass works out the game, polls FileLines with the game's pid (0
        /// when none runs), then reads new log lines. A failure is logged at debug level and the
        /// loop carries on after the pause.
        /// </summary>
        void Poll()
        {
            while (!_stopped)
            {
                try
                {
                    string game = GameOf(ScsTelemetryDataReader.Instance.Sample(TimeSpan.FromMilliseconds(100)));
                    FileLines.Poll(game, Ets2ProcessHelper.GamePid);
                    ReadGameLog(Path.Combine(GameProfileScanner.GetDocumentsRoot(game), GameLogName));
                }
                catch (Exception e) { Log.Debug("Poll failed", e); }
                Thread.Sleep(PollMs);
            }
        }

        // The complete lines written since the last read; a rescan or a new, shorter log starts over.
        void ReadGameLog(string path)
        {
            // A rescan rewinds to the start of the file, so every line is handed on again.
            if (GameLogFilter.TakeRescan()) _logRead = 0;
            if (!File.Exists(path)) return;
            // These share flags let the game keep writing to the file, or delete it, while it is
            // open here.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A file shorter than the saved offset is treated as a new log, so the filter is
                // reset and reading starts from byte 0.
                if (stream.Length < _logRead)
                {
                    GameLogFilter.Reset();
                    _logRead = 0;
                }
                stream.Position = _logRead;
                var bytes = new byte[stream.Length - _logRead];
                int read = stream.Read(bytes, 0, bytes.Length);
                if (read == 0) return;
                // Only text up to the last newline is taken. For example, 100 new bytes with the
                // last '\n' at index 79 advance _logRead by 80 and leave 20 bytes of an unfinished
                // line for the next pass; with no newline at all, nothing is taken.
                int end = Array.LastIndexOf(bytes, (byte)'\n', read - 1);
                if (end < 0) return;
                _logRead += end + 1;
                // Lines are split on CRLF or LF with empty entries dropped, so blank log lines
                // never reach the filter.
                GameLogFilter.Add(Encoding.UTF8.GetString(bytes, 0, end + 1)
                    .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        /// <summary>
        /// Shared by /pair and /unlink; malformed JSON gives null, while valid JSON with missing
        /// fields gives an object whose properties are null.
        /// </summary>
        static PairRequest Parse(string body)
        {
            try { return JsonConvert.DeserializeObject<PairRequest>(body, JsonHelper.RestSettings); }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// The snake_case settings map device_id, device_name, proof and nonce onto these
        /// properties.
        /// </summary>
        sealed class PairRequest
        {
            public string DeviceId { get; set; }
            public string DeviceName { get; set; }
            public string Proof { get; set; }
            public string Nonce { get; set; }
        }
    }
}
