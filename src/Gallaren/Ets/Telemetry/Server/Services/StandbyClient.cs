using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Properties;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    // The handshake parameters the relay sends over the standby line.
    public sealed class StandbyHandshake
    {
        public string SessionId;
        public string DeviceId;
        public string NonceA;
        public string Env;
        public string PcTicket;
        public string StandbyToken;
    }

    // Whether running without the game counts as wanting to park, and how long
    // the grace lasts. Both values come from the relay's policy frame.
    public sealed class StandbyPolicy
    {
        public bool ParkWithoutGame = true;
        public int GraceMinutes = 10;
    }

    // Decides whether the PC should be parked: while the game runs, while the
    // window is in front if parking without the game is allowed, and for a grace
    // period after the game ends or the window goes to the background. The grace
    // is dropped when the window goes away without a game.
    public sealed class ParkingRules
    {
        private DateTime _graceUntil = DateTime.MinValue;
        private bool _game;
        private WindowPresence _window;

        public bool Update(bool game, WindowPresence window, StandbyPolicy policy, DateTime now)
        {
            var grace = now + TimeSpan.FromMinutes(Math.Max(1, policy.GraceMinutes));

            if (_game && !game)
                _graceUntil = grace;
            else if (!game && policy.ParkWithoutGame &&
                     _window == WindowPresence.Front && window == WindowPresence.Background &&
                     grace > _graceUntil)
                _graceUntil = grace;

            if (!game && window == WindowPresence.Absent && _window != WindowPresence.Absent)
                _graceUntil = DateTime.MinValue;

            _game = game;
            _window = window;
            return (game || (policy.ParkWithoutGame && window == WindowPresence.Front)) || now < _graceUntil;
        }
    }

    // The idle standby. While the PC should be reachable, it keeps an outbound
    // websocket parked on a relay. Framed JSON text in both directions: the
    // relay sends the handshake parameters and its policy, this side sends its
    // reply, and pings are answered with pongs.
    public sealed class StandbyClient : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int MaxFrameBytes = 64 * 1024;

        // Close codes the relay sends when another PC with this id took the park
        // over, and when it is full. The first is held rather than re-dialled;
        // the second moves on to the next relay.
        private const int CloseReplaced = 4001;
        private const int CloseFull = 4003;

        // Re-dial delays after the line drops without a close code.
        private static readonly int[] ReconnectSeconds = {30, 120, 600, 1800};

        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);

        // A park that lasted this long resets the retry count.
        private static readonly TimeSpan SteadyPark = TimeSpan.FromMinutes(5);

        // A token that expires sooner than this is not fresh.
        private static readonly TimeSpan FreshTokenMargin = TimeSpan.FromDays(7);

        private readonly ParkingRules _rules = new ParkingRules();

        private readonly Settings _settings;

        // The relays to try, in order.
        private readonly Func<Task<IReadOnlyList<string>>> _relays;

        // Hands over the handshake the relay sent.
        private readonly Func<StandbyHandshake, Task> _onHandshake;

        private readonly TimeSpan _silenceLimit;

        private readonly object _lock = new object();
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private readonly Func<int, TimeSpan> _retryDelay;

        public StandbyClient(Settings settings, Func<Task<IReadOnlyList<string>>> relays, Func<StandbyHandshake, Task> onHandshake)
            : this(settings, relays, onHandshake, TimeSpan.FromSeconds(150), failures =>
                PresenceClient.Jittered(ReconnectSeconds[Math.Min(failures, ReconnectSeconds.Length - 1)]))
        {
        }

        public StandbyClient(Settings settings, Func<Task<IReadOnlyList<string>>> relays,
            Func<StandbyHandshake, Task> onHandshake, TimeSpan silenceLimit, Func<int, TimeSpan> retryDelay)
        {
            _settings = settings;
            _relays = relays;
            _onHandshake = onHandshake;
            _silenceLimit = silenceLimit;
            _retryDelay = retryDelay;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailability;
        }

        public bool IsParked { get { lock (_lock) return _socket != null; } }
        // Which relay the open park is against.
        public string ParkedRelay { get; private set; }
        public event Action Connected;

        private ClientWebSocket _socket;
        private CancellationTokenSource _cts;
        private Timer _retryTimer;
        private bool _serverRunning;
        private bool _game;
        private WindowPresence _window;
        private bool _wanted;
        private bool _connecting;
        private bool _held;
        private int _failures;
        private long _lastFrame;

        // The token is 56 bytes with its expiry, big-endian Unix seconds, at
        // bytes 16 to 23.
        public static bool IsFreshToken(string token, DateTime now)
        {
            byte[] bytes;
            try { bytes = string.IsNullOrEmpty(token) ? null : Crypto.FromBase64Url(token); }
            catch (FormatException) { return false; }

            if (bytes == null || bytes.Length != 32 + 8 + 8 + 8)
                return false;

            long expiry = 0;
            for (var n = 16; n < 24; n++)
                expiry = (expiry << 8) | bytes[n];

            return expiry - new DateTimeOffset(now).ToUnixTimeSeconds() > (long) FreshTokenMargin.TotalSeconds;
        }

        public void Update(bool serverRunning, bool game, WindowPresence window)
        {
            lock (_lock)
            {
                _serverRunning = serverRunning;
                _game = game;
                _window = window;
            }
            Reevaluate();
        }

        // Also called when the relay's policy frame changes.
        public void Reevaluate()
        {
            bool wanted;
            lock (_lock)
            {
                wanted = _rules.Update(_game, _window, _settings.StandbyPolicy, DateTime.UtcNow) &&
                    _serverRunning && !string.IsNullOrEmpty(_settings.StandbyToken);
                if (wanted == _wanted) return;

                _wanted = wanted;
                _held = false;
                _failures = 0;
                if (_retryTimer != null) { _retryTimer.Dispose(); _retryTimer = null; }
            }

            if (wanted) Connect();
            else Unpark();
        }

        // Called when a new token has been issued.
        public void NewToken()
        {
            lock (_lock)
            {
                _held = false;
                _failures = 0;
                if (_retryTimer != null) { _retryTimer.Dispose(); _retryTimer = null; }
            }
            Reevaluate();
            Connect();
        }

        public void MoveTo(string relay)
        {
            lock (_lock)
            {
                if (_socket == null && !_connecting)
                    return;

                if (ParkedRelay == relay)
                    return;

                Log.InfoFormat("Standby moving to {0}", relay);
                _cts.Cancel();
            }
        }

        public void Close()
        {
            lock (_lock) _wanted = false;
            Unpark();
        }

        private void Unpark()
        {
            lock (_lock)
            {
                if (_retryTimer != null) { _retryTimer.Dispose(); _retryTimer = null; }
                if (_cts != null) _cts.Cancel();
            }
        }

        // A network coming back cuts a pending retry short.
        private void OnNetworkAvailability(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!e.IsAvailable) return;

            lock (_lock)
            {
                if (_retryTimer == null) return;
                _retryTimer.Dispose();
                _retryTimer = null;
            }
            Connect();
        }

        private void Connect()
        {
            string token;
            CancellationToken cancel;
            lock (_lock)
            {
                if (!_wanted || _held || _socket != null || _connecting) return;
                _connecting = true;
                _cts = new CancellationTokenSource();
                cancel = _cts.Token;
                token = _settings.StandbyToken;
            }

            Task.Run(delegate { return Run(token, cancel); });
        }

        private async Task Run(string token, CancellationToken cancel)
        {
            IReadOnlyList<string> relays;
            try { relays = await _relays(); }
            catch (Exception ex)
            {
                Log.InfoFormat("Standby relay list failed ({0})", ex.Message);
                relays = new string[0];
            }

            // The preferred relay goes first, the rest keep their order.
            string preferred = _settings.PreferredRelayUrl;
            if (relays.Contains(preferred))
                relays = new[] {preferred}.Concat(relays.Where(r => r != preferred)).ToList();

            int refused = 0;
            foreach (var relay in relays)
            {
                if (cancel.IsCancellationRequested) break;

                var socket = new ClientWebSocket();
                socket.Options.KeepAliveInterval = TimeSpan.Zero;
                socket.Options.SetRequestHeader("Authorization", "Bearer " + token);

                try
                {
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    {
                        timeout.CancelAfter(ConnectTimeout);
                        await socket.ConnectAsync(StandbyUri(relay), timeout.Token);
                    }
                }
                catch (Exception ex)
                {
                    socket.Dispose();
                    // Read once: StatusOf disposes the response it reads.
                    int status = StatusOf(ex);
                    // A relay that refuses the token is counted rather than
                    // logged.
                    if (status == (int) HttpStatusCode.Unauthorized)
                    {
                        refused++;
                        continue;
                    }

                    if (!cancel.IsCancellationRequested)
                        Log.InfoFormat("Standby on {0} failed ({1})", relay, status > 0 ? status.ToString() : ex.Message);
                    continue;
                }

                var parkedAt = DateTime.UtcNow;
                lock (_lock)
                {
                    _socket = socket;
                    _connecting = false;
                    ParkedRelay = relay;
                    Interlocked.Exchange(ref _lastFrame, parkedAt.Ticks);
                }

                int code = await Hold(socket, cancel);

                bool again = false;
                lock (_lock)
                {
                    _socket = null;
                    ParkedRelay = null;
                    socket.Dispose();

                    if (code == CloseFull && !cancel.IsCancellationRequested)
                    {
                        Log.InfoFormat("Standby relay {0} is full, trying the next", relay);
                        _connecting = true;
                        continue;
                    }

                    if (cancel.IsCancellationRequested)
                    {
                        Log.Info("Standby unparked");
                        again = _wanted && !_held;
                    }
                    else if (code == CloseReplaced)
                    {
                        Log.Info("Standby replaced by another PC Telemetry with this PC's id");
                        _held = true;
                    }
                    else
                    {
                        if (DateTime.UtcNow - parkedAt >= SteadyPark) _failures = 0;
                        Log.InfoFormat("Standby dropped ({0})", code);
                        ScheduleRetryLocked();
                    }
                }

                if (again) Connect();
                return;
            }

            // Every relay refused the token.
            if (refused > 0 && refused == relays.Count && !cancel.IsCancellationRequested)
            {
                DropToken(token);
                return;
            }

            bool retry;
            lock (_lock)
            {
                _connecting = false;
                retry = !cancel.IsCancellationRequested;
                if (retry) ScheduleRetryLocked();
            }

            if (!retry && _wanted) Connect();
        }

        // _lock is held.
        private void ScheduleRetryLocked()
        {
            if (!_wanted || _held) return;

            var due = _retryDelay(_failures);
            _failures++;
            if (_retryTimer != null) _retryTimer.Dispose();
            _retryTimer = new Timer(delegate
                {
                    lock (_lock) _retryTimer = null;
                    Connect();
                }, null, due, Timeout.InfiniteTimeSpan);
        }

        private void DropToken(string token)
        {
            Log.Info("Standby token refused, waiting for a relay connection to issue a new one");

            lock (_lock)
            {
                _connecting = false;
                if (_settings.StandbyToken == token)
                {
                    _settings.StandbyToken = null;
                    _settings.Save();
                }
            }
            Reevaluate();
            Connect();
        }

        // Standby is ws(s)://<host>/standby.
        private static Uri StandbyUri(string relay)
        {
            var builder = new UriBuilder(relay.TrimEnd('/') + "/standby");
            builder.Scheme = builder.Scheme == "http" ? "ws" : "wss";
            return builder.Uri;
        }

        // Waits for the line to end, for cancellation, or for the line to stay
        // silent longer than the limit.
        private async Task<int> Hold(ClientWebSocket socket, CancellationToken cancel)
        {
            var receive = Receive(socket);

            while (true)
            {
                var wake = Task.Delay(TimeSpan.FromSeconds(1), cancel);
                if (await Task.WhenAny(receive, wake) == receive) return await receive;

                if (cancel.IsCancellationRequested)
                {
                    try
                    {
                        // Bounded so a dead relay cannot hold up the close.
                        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
                    }
                    catch (Exception) { socket.Abort(); }
                    return await receive;
                }

                if (DateTime.UtcNow - new DateTime(Interlocked.Read(ref _lastFrame)) > _silenceLimit)
                {
                    Log.Info("Standby line silent");
                    socket.Abort();
                    return await receive;
                }
            }
        }

        private async Task<int> Receive(ClientWebSocket socket)
        {
            var buffer = new byte[4096];
            var message = new MemoryStream();
            bool parked = false;

            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);

                    if (result.MessageType == WebSocketMessageType.Close)
                        return result.CloseStatus.HasValue ? (int) result.CloseStatus.Value : 0;

                    Interlocked.Exchange(ref _lastFrame, DateTime.UtcNow.Ticks);

                    if (message.Length + result.Count > MaxFrameBytes) return 0;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;

                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);

                    if (!parked)
                    {
                        parked = true;
                        Log.InfoFormat("Standby parked on {0}", ParkedRelay);
                        var handler = Connected;
                        if (handler != null) handler();
                    }

                    if (text == "ping")
                        await Send(socket, "pong");
                    else
                        OnFrame(text);
                }
            }
            catch (Exception) { return 0; }
        }

        // Frames that are not JSON are ignored.
        private void OnFrame(string text)
        {
            JObject frame;
            try { frame = JObject.Parse(text); }
            catch (Exception) { return; }

            if ((string) frame["t"] == "policy") ApplyPolicy(frame);

            if ((string) frame["t"] != "handshake") return;

            var handshake = new StandbyHandshake
            {
                SessionId = (string) frame["sessionId"],
                DeviceId = (string) frame["deviceId"],
                NonceA = (string) frame["nonceA"],
                Env = (string) frame["env"],
                PcTicket = (string) frame["pcTicket"],
                StandbyToken = (string) frame["standbyToken"]
            };

            if (handshake.SessionId == null || handshake.DeviceId == null ||
                handshake.NonceA == null || handshake.Env == null)
                return;

            Task.Run(delegate { return _onHandshake(handshake); });
        }

        // Adopted as the relay's, and saved. A frame whose values cannot be read
        // is ignored.
        private void ApplyPolicy(JObject frame)
        {
            var held = _settings.StandbyPolicy;
            StandbyPolicy policy;
            try
            {
                policy = new StandbyPolicy
                {
                    ParkWithoutGame = (bool?) frame["parkWithoutGame"] ?? held.ParkWithoutGame,
                    GraceMinutes = Math.Max(1, (int?) frame["graceMinutes"] ?? held.GraceMinutes)
                };
            }
            catch (Exception) { return; }

            if (policy.ParkWithoutGame == held.ParkWithoutGame && policy.GraceMinutes == held.GraceMinutes)
                return;

            _settings.StandbyPolicy = policy;
            try { _settings.Save(); }
            catch (Exception ex) { Log.Warn("Standby policy not saved: " + ex.Message); }
            Log.InfoFormat("Standby policy: park without the game {0}, grace {1} min",
                policy.ParkWithoutGame, policy.GraceMinutes);

            Reevaluate();
        }

        // The reply goes back over the held line the handshake arrived on.
        public async Task<bool> SendReply(string sessionId, bool ok, string envR, string relayUrl)
        {
            ClientWebSocket socket;
            lock (_lock) socket = _socket;
            return socket != null && await Send(socket,
                JsonConvert.SerializeObject(new {t = "reply", sessionId, ok, envR, relayUrl}));
        }

        private async Task<bool> Send(ClientWebSocket socket, string text)
        {
            await _sendLock.WaitAsync();
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)),
                    WebSocketMessageType.Text, true, CancellationToken.None);
                return true;
            }
            catch (Exception) { return false; }
            finally { _sendLock.Release(); }
        }

        private static int StatusOf(Exception ex)
        {
            for (var cur = ex; cur != null; cur = cur.InnerException)
            {
                var response = (cur as WebException)?.Response as HttpWebResponse;
                if (response != null) { var status = (int) response.StatusCode; response.Dispose(); return status; }
            }
            return 0;
        }

        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailability;
            Close();
        }
    }

}
