/*
 * Keeps this PC registered on a SignalR hub and turns incoming handshakes, whether from the hub or
 * from the standby client, into relay tunnels to the loopback port. SetWanted starts a Run loop
 * that connects and registers, with doubling backoff. Closed events and refused re-registrations
 * go back through Restart and StartRun. Each handshake needs a relay URL, which comes from a
 * cached RelaySelector measurement. MeasureRelays keeps one measurement pass in flight, and tunnel
 * faults hold a relay back and start a new pass. State shared across threads is guarded by _lock,
 * and the tunnel list uses its own lock.
 */
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Properties;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.SignalR.Protocol;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    /// <summary>
    /// The server's connection to the control hub. It answers handshakes that come through the
    /// hub or through the standby client, and opens a relay tunnel for each accepted device.
    /// </summary>
    /// <remarks>
    /// It also keeps track of the nearest relay, measured by ping, and holds back relays that
    /// were found full or not answering for a while.
    /// </remarks>
    public sealed class PresenceClient : IDisposable
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// MeasureIfStale redoes a measurement older than this. _measuredAt starts at
        /// DateTime.MinValue, so the first call always measures.
        /// </summary>
        private static readonly TimeSpan RelayRemeasure = TimeSpan.FromMinutes(10);
        // How long a relay that was full or not answering is left out of the measurement.
        private static readonly TimeSpan FailedRelayHold = TimeSpan.FromSeconds(90);
        /// <summary>
        /// The longest time RelayForAnswer lets a handshake wait for a measurement when no relay is
        /// known yet.
        /// </summary>
        private static readonly TimeSpan MeasurementWait = TimeSpan.FromSeconds(3);
        // How long the warmup window stays open after a start, to fetch a standby token.
        private static readonly TimeSpan WarmupWindow = TimeSpan.FromSeconds(60);
        // A failed measurement is retried, the delay doubling from the first to the max value.
        private const int MeasureRetryFirstSeconds = 15;
        private const int MeasureRetryMaxSeconds = 120;
        /// <summary>
        /// After this many failed retries the counter resets and no timer is set, so the next
        /// measurement needs another trigger. Before jitter, the retry delays are 15, 30, 60, 120
        /// and 120 seconds, since 15 &lt;&lt; 4 = 240 is capped at 120.
        /// </summary>
        private const int MaxMeasureRetries = 5;
        /// <summary>
        /// The cap for the connect backoff in Run, which goes 5, 10, 20, 40, 80, 160 and then 300
        /// seconds before jitter.
        /// </summary>
        private const int MaxBackoffSeconds = 300;

        private string _apiBaseUrl;
        private readonly Settings _settings;
        private readonly LinkedDeviceStore _devices;
        private readonly PairingSessionService _pairing;
        private readonly Func<IReadOnlyList<string>> _candidates;
        private readonly int _loopbackPort;
        private readonly StandbyClient _standby;
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Open tunnels, locked on the list itself rather than on _lock. OnHandshake disposes older
        /// tunnels of the same device when it adds a new one.
        /// </summary>
        private readonly List<RelayTunnelClient> _tunnels = new List<RelayTunnelClient>();
        /// <summary>
        /// Maps a relay URL to the moment its hold ends. FailedRelays removes expired entries when
        /// it is next called.
        /// </summary>
        private readonly Dictionary<string, DateTime> _failedRelays = new Dictionary<string, DateTime>();
        private readonly object _lock = new object();
        private HubConnection _hub;
        private CancellationTokenSource _runCts;
        private Task _measurement = Task.CompletedTask;
        private Timer _measureRetryTimer;
        /// <summary>
        /// The relay currently chosen, or "" when there is none. It is volatile because
        /// RelayForAnswer reads it without taking _lock.
        /// </summary>
        private volatile string _relayUrl;
        private DateTime _measuredAt;
        private DateTime _warmupUntil;
        private bool _measuring;
        private bool _measureAgain;
        private int _measureRetries;
        /// <summary>
        /// _wanted is the requested state. _connecting marks a running Run loop, and
        /// _restartPending asks that loop's finally block to start another one.
        /// </summary>
        private bool _wanted;
        private bool _connecting;
        private bool _restartPending;

        public PresenceClient(string apiBaseUrl, Settings settings, LinkedDeviceStore devices,
            PairingSessionService pairing, Func<IReadOnlyList<string>> candidates, int loopbackPort)
        {
            _apiBaseUrl = apiBaseUrl;
            _settings = settings;
            _devices = devices;
            _pairing = pairing;
            _candidates = candidates;
            _loopbackPort = loopbackPort;
            // Starts from the saved relay so that handshakes can be answered before the first
            // measurement finishes.
            _relayUrl = settings.PreferredRelayUrl ?? "";
            devices.Revoked += DropTunnels;
            _standby = new StandbyClient(
                settings,
                () => RelaySelector.ListAsync(_http, _apiBaseUrl),
                OnStandbyHandshake);
            // Once the standby's socket is up, a stale relay measurement is refreshed.
            _standby.Connected += MeasureIfStale;
        }

        private void DropTunnels(string deviceId)
        {
            // After a one-second delay, the device's tunnels are copied under the list lock and
            // disposed outside it, so the lock is held only for the copy.
            Task.Delay(TimeSpan.FromSeconds(1)).ContinueWith(_ =>
            {
                RelayTunnelClient[] dropped;
                lock (_tunnels) dropped = _tunnels.Where(t => t.DeviceId == deviceId).ToArray();
                foreach (var tunnel in dropped) tunnel.Dispose();
            });
        }

        public bool IsConnected => _hub?.State == HubConnectionState.Connected;
        public bool HasStandbyToken => !string.IsNullOrEmpty(_settings.StandbyToken);
        public bool HasFreshStandbyToken => StandbyClient.IsFreshToken(_settings.StandbyToken, DateTime.UtcNow);
        public bool WarmingUp { get { lock (_lock) return DateTime.UtcNow < _warmupUntil; } }

        /// <summary>Opens or extends the warmup window for fetching a standby token, and tells
        /// whether the hub is connected.</summary>
        public bool OpenForWarmup()
        {
            lock (_lock)
            {
                // Each call re-arms the window, only opening it is logged.
                if (DateTime.UtcNow >= _warmupUntil) Log.Info("Pairing line opened to fetch a standby token");
                _warmupUntil = DateTime.UtcNow + WarmupWindow;
            }
            return IsConnected;
        }

        /// <summary>Passes the server and game state on to the standby client.</summary>
        public void UpdateStandby(bool serverRunning, bool game, WindowPresence window)
            => _standby.Update(serverRunning, game, window);

        /// <summary>Samples the throughput of every open tunnel, keyed by device.</summary>
        public Dictionary<string, ThroughputMeter> SampleThroughput()
        {
            RelayTunnelClient[] tunnels;
            // Sampling works on a copy taken under the lock. If two tunnels share a device id, the
            // later one overwrites the earlier one in the result.
            lock (_tunnels) tunnels = _tunnels.ToArray();
            var now = DateTime.UtcNow;
            var result = new Dictionary<string, ThroughputMeter>();
            foreach (var tunnel in tunnels)
            {
                tunnel.Throughput.Sample(tunnel.BytesSent, tunnel.BytesReceived, now);
                result[tunnel.DeviceId] = tunnel.Throughput;
            }
            return result;
        }

        /// <summary>Starts or stops the connection to the hub.</summary>
        public void SetWanted(bool wanted)
        {
            if (!wanted)
            {
                Stop();
                return;
            }
            lock (_lock)
            {
                // Repeated true calls do nothing while the client is wanted. Each start gets a new
                // token source because Stop cancels the old one. StartRun takes _lock again, which
                // Monitor allows on the same thread.
                if (_wanted) return;
                _wanted = true;
                _runCts = new CancellationTokenSource();
                StartRun();
            }
        }

        private void Stop()
        {
            HubConnection hub;
            lock (_lock)
            {
                if (!_wanted) return;
                _wanted = false;
                // Cancelling ends the Run loop at its next await. The hub is taken out under the
                // lock and disposed outside it, so when its Closed event reaches Restart, _hub is
                // already null and the event is ignored.
                _runCts.Cancel();
                hub = _hub;
                _hub = null;
            }
            hub?.DisposeAsync();
            Log.Info("Presence disconnected");
        }

        private void StartRun()
        {
            lock (_lock)
            {
                if (!_wanted) return;
                // Only one Run loop runs at a time. A request made during a connect is remembered
                // and served from Run's finally block.
                if (_connecting)
                {
                    _restartPending = true;
                    return;
                }
                _connecting = true;
                // Run is not awaited. It runs on this thread up to its first await and then
                // continues by itself, handling its own failures.
                Run(_runCts.Token);
            }
        }

        /// <summary>Connects and registers, retrying with backoff until it succeeds. The
        /// automatic reconnect only covers a connection that was up once, hence the waiting
        /// done by hand.</summary>
        private async Task Run(CancellationToken token)
        {
            try
            {
                // Jittered around this value, the first wait between attempts lasts 2.5 to 7.5
                // seconds.
                var backoff = 5;
                while (!token.IsCancellationRequested)
                {
                    HubConnection hub = null;
                    try
                    {
                        hub = BuildHub();
                        await hub.StartAsync(token);
                        if (await RegisterAsync(hub, token))
                        {
                            // Only a registered hub is stored in _hub, so IsConnected and Restart
                            // never see a hub that is still being set up. A Stop made meanwhile has
                            // cancelled the token, and the hub then goes to the catch to be disposed.
                            lock (_lock)
                            {
                                token.ThrowIfCancellationRequested();
                                _hub = hub;
                            }
                            Log.Info("Presence connected");
                            return;
                        }
                        Log.WarnFormat("Presence registration refused, retrying in about {0} s", backoff);
                    }
                    catch (Exception ex)
                    {
                        // The token is cancelled only by Stop, so the hub is dropped without
                        // logging or retrying.
                        if (token.IsCancellationRequested)
                        {
                            if (hub != null) await hub.DisposeAsync();
                            return;
                        }
                        Log.WarnFormat("Presence connect failed ({0}), retrying in about {1} s", ex.Message, backoff);
                    }
                    // Failed or refused hubs are disposed before the wait. Any Closed event they
                    // raise reaches Restart, which ignores them because they were never stored in
                    // _hub.
                    if (hub != null) await hub.DisposeAsync();
                    try { await Task.Delay(Jittered(backoff), token); }
                    catch (OperationCanceledException) { return; }
                    backoff = Math.Min(backoff * 2, MaxBackoffSeconds);
                }
            }
            finally
            {
                // However the loop exits, a restart requested in the meantime is carried out if
                // the client is still wanted.
                bool restart;
                lock (_lock)
                {
                    _connecting = false;
                    restart = _restartPending && _wanted;
                    _restartPending = false;
                }
                if (restart) StartRun();
            }
        }

        private HubConnection BuildHub()
        {
            // The PC id is passed in the query string. Automatic reconnects follow RetryPolicy,
            // and a closed connection is handed to Restart.
            var hub = new HubConnectionBuilder()
                .WithUrl(_apiBaseUrl + "/hubs/pc?pcId=" + _settings.PcId)
                .AddMessagePackProtocol()
                .WithAutomaticReconnect(new RetryPolicy())
                .Build();
            // A handshake from a linked device, or from a pairing session when the flag is set.
            hub.On<string, string, string, string, bool>("HandshakeRequest",
                (sessionId, deviceId, nonceA, env, pairing) => Task.Run(() => OnHandshake(sessionId, deviceId, nonceA, env, pairing,
                    async (answer, relayUrl) =>
                    {
                        // The handler runs on Task.Run, so the hub callback returns at once. The
                        // reply goes out on the hub that delivered the request. Its result carries
                        // the tunnel ticket and a standby token, which StoreStandbyToken ignores
                        // when it is empty.
                        var result = await hub.InvokeAsync<HandshakeTicket>(
                            "HandshakeReply", sessionId, answer.Ok, answer.EnvR, relayUrl,
                            CancellationToken.None);
                        StoreStandbyToken(result.StandbyToken);
                        return result.Ticket;
                    })));
            hub.Reconnected += async _ =>
            {
                // Registering is idempotent, and needed in case the hub dropped the
                // registration while this connection stayed alive. A refused registration
                // would otherwise leave the client connected but not registered.
                if (!await RegisterAsync(hub, CancellationToken.None)) Restart(hub);
            };
            // Raised for any hub built here, but Restart acts only for the hub stored in _hub.
            hub.Closed += _ => { Restart(hub); return Task.CompletedTask; };
            return hub;
        }

        private void Restart(HubConnection hub)
        {
            lock (_lock)
            {
                // Events from a hub that is no longer current, such as one that Stop already
                // dropped, are ignored here.
                if (!ReferenceEquals(hub, _hub)) return;
                _hub = null;
            }
            hub.DisposeAsync();
            // StartRun reconnects with a new hub, or only marks a restart if a Run loop is already
            // going. The dispose before it is not awaited.
            StartRun();
        }

        private async Task<bool> RegisterAsync(HubConnection hub, CancellationToken token)
        {
            var registered = await hub.InvokeAsync<bool>("Register", _settings.PcId, CloudConfig.ProtocolVersion, token);
            if (registered) MeasureIfStale();
            return registered;
        }

        private void MeasureIfStale()
        {
            lock (_lock)
                if (DateTime.UtcNow - _measuredAt < RelayRemeasure) return;
            MeasureRelays(false);
        }

        private Task MeasureRelays(bool againIfBusy)
        {
            lock (_lock)
            {
                if (_measuring)
                {
                    // The pass in progress may have read a relay that just failed, so another
                    // pass follows when asked for.
                    _measureAgain |= againIfBusy;
                }
                else
                {
                    // The stored task covers every pass until the measurement settles, so
                    // RelayForAnswer waits for the whole run.
                    _measuring = true;
                    _measurement = Task.Run(MeasureUntilSettled);
                }
                return _measurement;
            }
        }

        private async Task MeasureUntilSettled()
        {
            while (true)
            {
                var measured = await MeasureOnce();
                lock (_lock)
                {
                    // A fault reported during the pass forces another pass at once. Only the
                    // result of the last pass decides whether a retry is scheduled.
                    if (_measureAgain)
                    {
                        _measureAgain = false;
                        continue;
                    }
                    _measuring = false;
                    // Called under _lock, which also guards the retry counter and timer.
                    ScheduleMeasureRetry(measured);
                    return;
                }
            }
        }

        private async Task<bool> MeasureOnce()
        {
            // A copy taken before measuring. It is used below to tell which relays failed while
            // the measurement ran.
            var excluded = FailedRelays();
            string nearest;
            try { nearest = await RelaySelector.MeasureAsync(_http, _apiBaseUrl, excluded); }
            catch (Exception ex)
            {
                Log.Warn("Relay measurement failed: " + ex.Message);
                return false;
            }
            if (nearest == null)
            {
                Log.Info("Relay measurement found no relay");
                return false;
            }
            lock (_lock)
            {
                // A relay that was not excluded at the start but was put on hold during the
                // measurement is rejected, and the pass counts as failed. When every relay was
                // excluded, RelaySelector measures them all, and a pick that was in the copy is
                // accepted. Example: relays A and B are both on hold and A answers fastest, so A
                // is taken again.
                if (!excluded.Contains(nearest) && _failedRelays.ContainsKey(nearest)) return false;
                _relayUrl = nearest;
                _measuredAt = DateTime.UtcNow;
            }
            // Settings are saved and the standby client moved only when the pick differs from the
            // stored relay.
            if (_settings.PreferredRelayUrl != nearest)
            {
                _settings.PreferredRelayUrl = nearest;
                _settings.Save();
                _standby.MoveTo(nearest);
            }
            return true;
        }

        private void ScheduleMeasureRetry(bool measured)
        {
            // Any pending retry timer is dropped first, so only one is ever armed.
            _measureRetryTimer?.Dispose();
            _measureRetryTimer = null;
            if (measured || _measureRetries >= MaxMeasureRetries)
            {
                _measureRetries = 0;
                return;
            }
            // Example: after two failures _measureRetries is 2, and 15 << 2 = 60 seconds, jittered
            // to 30 to 90 seconds.
            var delay = Jittered(Math.Min(MeasureRetryFirstSeconds << _measureRetries, MeasureRetryMaxSeconds));
            _measureRetries++;
            // A one-shot timer. It asks for a normal pass, which joins a running pass instead of
            // starting a second one.
            _measureRetryTimer = new Timer(_ => MeasureRelays(false), null, delay, Timeout.InfiniteTimeSpan);
        }

        private HashSet<string> FailedRelays()
        {
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // Entries whose hold has ended are removed before the copy, so a relay becomes
                // eligible again after FailedRelayHold.
                foreach (var url in _failedRelays.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
                    _failedRelays.Remove(url);
                return new HashSet<string>(_failedRelays.Keys);
            }
        }

        /// <summary>Which relay to put into the handshake answer. Without a measured relay it
        /// waits for a measurement, but no longer than MeasurementWait.</summary>
        private async Task<string> RelayForAnswer()
        {
            var url = _relayUrl;
            if (url.Length > 0) return url;
            // The cached value is read again afterwards. It is still "" if the pass failed or took
            // longer than MeasurementWait, and in that case the handshake opens no tunnel.
            await Task.WhenAny(MeasureRelays(false), Task.Delay(MeasurementWait));
            return _relayUrl;
        }

        /// <summary>A relay was full, lost or failed a join. A lost relay that still answers a
        /// ping is kept; otherwise the relay is held back and another one is measured.</summary>
        private async Task OnRelayFault(string url, bool full, bool joinFailed = false)
        {
            // A lost relay gets a second chance: after a jittered wait of half a second to one and
            // a half seconds, one successful ping keeps it.
            if (!full && !joinFailed)
            {
                await Task.Delay(Jittered(1));
                if (await RelaySelector.PingAsync(_http, url)) return;
            }
            lock (_lock)
            {
                // Later passes skip a held relay for FailedRelayHold. Clearing the current choice
                // makes the next handshake wait for a new measurement.
                _failedRelays[url] = DateTime.UtcNow + FailedRelayHold;
                if (_relayUrl == url) _relayUrl = "";
            }
            Log.InfoFormat("Relay {0} {1}, picking another", url, full ? "is full" : "is not answering");
            MeasureRelays(true);
        }

        private async Task OnStandbyHandshake(StandbyHandshake handshake)
        {
            // Standby handshakes are never pairing handshakes, so the key always comes from the
            // linked-device store.
            await OnHandshake(handshake.SessionId, handshake.DeviceId, handshake.NonceA, handshake.Env, false,
                async (answer, relayUrl) =>
                {
                    // An empty ticket makes OnHandshake stop before opening a tunnel, both for a
                    // failed send and for a rejection. The standby token and ticket arrive with
                    // the handshake itself and are used only after the reply has gone out.
                    if (!await _standby.SendReply(handshake.SessionId, answer.Ok, answer.EnvR, relayUrl) || !answer.Ok)
                        return "";
                    StoreStandbyToken(handshake.StandbyToken);
                    return handshake.PcTicket;
                });
        }

        private void StoreStandbyToken(string token)
        {
            if (string.IsNullOrEmpty(token)) return;
            // A token arrived, so the warmup window ends.
            lock (_lock) _warmupUntil = DateTime.MinValue;
            // An unchanged token still closes the window, but it is not saved again and the
            // standby client is not notified.
            if (token == _settings.StandbyToken) return;
            _settings.StandbyToken = token;
            _settings.Save();
            _standby.NewToken();
        }

        /// <param name="reply">Reports the answer with the relay to put into it, and returns the
        /// ticket the tunnel is opened with, or nothing when the report failed.</param>
        private async Task OnHandshake(string sessionId, string deviceId, string nonceA, string env, bool pairing,
            Func<HandshakeAnswer, string, Task<string>> reply)
        {
            // One device's handshake cannot bring the client down with an exception.
            try
            {
                // A pairing handshake uses the live pairing secret instead of the device's stored
                // key.
                var key = pairing ? _pairing.LiveSecret : _devices.GetKey(deviceId);
                var relayUrl = await RelayForAnswer();
                var answer = HandshakeResponder.Answer(key, _candidates(), relayUrl, nonceA, env);
                Log.InfoFormat("Handshake from device {0}... (pairing: {1}): {2}", deviceId.Substring(0, Math.Min(8, deviceId.Length)), pairing, answer.Ok ? "accepted" : "rejected");
                // A rejected answer is sent with an empty relay URL.
                var ticket = await reply(answer, answer.Ok ? relayUrl : "");
                // Every handshake also triggers a refresh if the relay measurement is stale.
                MeasureIfStale();
                // No tunnel is opened after a rejection, a warmup answer, a missing ticket or an
                // empty relay URL.
                if (!answer.Ok || answer.Warmup || string.IsNullOrEmpty(ticket) || relayUrl.Length == 0) return;
                // Only linked devices are touched. A pairing device is not recorded here.
                if (!pairing) _devices.Touch(deviceId, answer.DeviceName, "relay");
                var tunnel = new RelayTunnelClient(relayUrl, ticket, answer.KeyAppToPc, answer.KeyPcToApp, _loopbackPort, deviceId);
                // A tunnel that ends on a full or lost relay reports it, so the relay is either
                // held back or pinged again.
                tunnel.Closed += t =>
                {
                    lock (_tunnels) _tunnels.Remove(t);
                    if (t.RelayFull || t.RelayLost) OnRelayFault(t.RelayUrl, t.RelayFull);
                };
                RelayTunnelClient[] replaced;
                lock (_tunnels)
                {
                    // The new tunnel is added before older tunnels of the same device are
                    // disposed, and the disposal happens outside the list lock.
                    replaced = _tunnels.Where(t => t.DeviceId == deviceId).ToArray();
                    _tunnels.Add(tunnel);
                }
                foreach (var old in replaced) old.Dispose();
                try { await tunnel.StartAsync(); }
                catch (Exception)
                {
                    // A tunnel that is not closed yet failed on its join.
                    var joinFailed = !tunnel.IsClosed;
                    tunnel.Dispose();
                    // A tunnel whose relay is flagged as lost is not reported here, because the
                    // Closed handler reports tunnels with that flag. Otherwise the relay is pinged
                    // again, or held back at once after a failed join. The rethrow hands the
                    // failure to the outer catch, which logs it.
                    if (!tunnel.RelayLost) OnRelayFault(tunnel.RelayUrl, false, joinFailed);
                    throw;
                }
            }
            catch (Exception ex) { Log.Warn("Handshake failed: " + ex.Message); }
        }

        public void Dispose()
        {
            // Teardown order is hub, standby client, retry timer and then tunnels from a copy. The
            // HttpClient used by measurements and pings is disposed last.
            _devices.Revoked -= DropTunnels;
            Stop();
            _standby.Dispose();
            _measureRetryTimer?.Dispose();
            RelayTunnelClient[] tunnels;
            lock (_tunnels) tunnels = _tunnels.ToArray();
            foreach (var tunnel in tunnels) tunnel.Dispose();
            _http.Dispose();
        }

        private static readonly Random Rng = new Random();
        private static readonly int[] ReconnectSeconds = { 1, 2, 5, 10, 30, 60 };

        public static TimeSpan ReconnectDelay(long previousRetryCount)
        {
            // Counts past the end of the table stay at 60 seconds. For example, retry 0 waits
            // about 1 s, retry 3 about 10 s and retry 9 about 60 s, each jittered.
            var seconds = ReconnectSeconds[(int)Math.Min(previousRetryCount, ReconnectSeconds.Length - 1)];
            return Jittered(seconds);
        }

        public static TimeSpan Jittered(double seconds)
        {
            double factor;
            // Random is not thread-safe, hence the lock on the shared instance. The factor lies in
            // [0, 1), so the result is half to one and a half times the given seconds.
            lock (Rng) factor = Rng.NextDouble();
            return TimeSpan.FromSeconds(seconds * (0.5 + factor));
        }

        private sealed class RetryPolicy : IRetryPolicy
        {
            /// <summary>
            /// Never returns null, so the automatic reconnect keeps trying without end.
            /// </summary>
            public TimeSpan? NextRetryDelay(RetryContext context)
                => ReconnectDelay(context.PreviousRetryCount);
        }
    }
}
