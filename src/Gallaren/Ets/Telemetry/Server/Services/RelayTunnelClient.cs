using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    // The PC side of a relay tunnel. The relay carries encrypted frames between
    // two SignalR clients. Each frame belongs to one TCP stream, and each stream
    // is a loopback connection to the local server, opened when the app's open
    // marker arrives.
    public sealed class RelayTunnelClient : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Local endpoints of the loopback connections, which the local server
        // sees as remote endpoints. Process-wide because the check that consults
        // it is.
        private static readonly ConcurrentDictionary<string, byte> LocalEndpoints =
            new ConcurrentDictionary<string, byte>();

        private static readonly TimeSpan PeerWait = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(8);

        private const int ReadBufferSize = 16384;

        public string DeviceId { get; }
        public string RelayUrl { get { return _relayUrl; } }

        // The relay's outcome, read by whoever opened the tunnel.
        public bool RelayFull { get; private set; }
        public bool RelayLost { get; private set; }

        // Raised once, however the tunnel ended.
        public event Action<RelayTunnelClient> Closed;

        private readonly string _relayUrl;
        private readonly string _ticket;
        private readonly int _loopbackPort;
        private readonly TunnelEncoder _encoder;
        private readonly TunnelDecoder _decoder;
        private readonly ConcurrentDictionary<ushort, TcpClient> _streams = new ConcurrentDictionary<ushort, TcpClient>();
        private readonly BlockingCollection<byte[]> _outbound = new BlockingCollection<byte[]>();
        private readonly object _sendLock = new object();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private HubConnection _hub;
        private Timer _peerTimer;
        private int _closed;
        private long _bytesSent;
        private long _bytesReceived;

        public long BytesSent { get { return Interlocked.Read(ref _bytesSent); } }
        public long BytesReceived { get { return Interlocked.Read(ref _bytesReceived); } }

        public ThroughputMeter Throughput { get; } = new ThroughputMeter();
        public bool IsClosed { get { return _closed != 0; } }

        // Keys are the two directions of this link, not this side's identity.
        public RelayTunnelClient(string relayUrl, string ticket, byte[] keyAppToPc, byte[] keyPcToApp,
            int loopbackPort, string deviceId)
        {
            _relayUrl = relayUrl.TrimEnd('/');
            _ticket = ticket;
            _loopbackPort = loopbackPort;
            // This side encrypts with its own direction and decrypts with the
            // other.
            _encoder = new TunnelEncoder(keyPcToApp, TunnelEncoder.PcToApp);
            _decoder = new TunnelDecoder(keyAppToPc, TunnelEncoder.AppToPc);
            DeviceId = deviceId;
        }

        public static bool IsTunnelEndpoint(string remoteEndpoint)
        {
            return remoteEndpoint != null && LocalEndpoints.ContainsKey(remoteEndpoint);
        }

        public async Task StartAsync()
        {
            _hub = new HubConnectionBuilder()
                .WithUrl(_relayUrl + "/relay")
                .AddMessagePackProtocol()
                .Build();
            _hub.On<byte[]>("Recv", OnRecv);
            _hub.On("PeerJoined", delegate
                {
                    if (_peerTimer != null) _peerTimer.Dispose();
                });
            _hub.On("PeerLeft", delegate { Close("peer left"); });
            _hub.Closed += delegate(Exception ex)
                {
                    RelayLost = RelayLost || ex != null;
                    Close("relay connection closed");
                    return Task.CompletedTask;
                };

            using (var connect = new CancellationTokenSource(ConnectTimeout))
                await _hub.StartAsync(connect.Token);

            // Bounded so a tunnel the app never joins does not linger.
            _peerTimer = new Timer(delegate { Close("app never joined"); }, null, PeerWait,
                Timeout.InfiniteTimeSpan);

            JoinResult joined = await _hub.InvokeAsync<JoinResult>("Join", _ticket);
            if (!joined.Ok)
            {
                RelayFull = joined.Reason == "capacity";
                Close("join rejected: " + joined.Reason);
                return;
            }

            Log.InfoFormat("Relay tunnel joined at {0} (peer present: {1})", _relayUrl, joined.PeerPresent);
            if (joined.PeerPresent)
                _peerTimer.Dispose();

            Task.Run(SendLoop);
        }

        private void OnRecv(byte[] wire)
        {
            Interlocked.Add(ref _bytesReceived, wire.Length);

            byte[] frame;
            try
            {
                frame = _decoder.Decode(wire);
            }
            catch (Exception ex)
            {
                Log.Warn("Relay frame rejected: " + ex.Message);
                Close("bad frame");
                return;
            }

            var streamId = TunnelFrame.StreamId(frame);
            switch (frame[2])
            {
                case TunnelFrame.Open:
                    OpenStream(streamId);
                    break;
                case TunnelFrame.Data:
                    TcpClient client;
                    if (_streams.TryGetValue(streamId, out client))
                    {
                        try { client.GetStream().Write(frame, TunnelFrame.HeaderSize, frame.Length - TunnelFrame.HeaderSize); }
                        catch (Exception) { CloseStream(streamId, notifyPeer: true); }
                    }
                    break;
                case TunnelFrame.Close:
                    CloseStream(streamId, notifyPeer: false);
                    break;
            }
        }

        private void OpenStream(ushort streamId)
        {
            CloseStream(streamId, notifyPeer: false);

            var client = new TcpClient {NoDelay = true};
            try
            {
                client.Connect(IPAddress.Loopback, _loopbackPort);
            }
            catch (Exception ex)
            {
                Log.Warn("Relay stream could not reach the local server: " + ex.Message);
                client.Dispose();
                Send(streamId, TunnelFrame.Close, Array.Empty<byte>(), 0, 0);
                return;
            }

            LocalEndpoints[client.Client.LocalEndPoint.ToString()] = 0;
            _streams[streamId] = client;
            ReadLoop(streamId, client);
        }

        private async Task ReadLoop(ushort streamId, TcpClient client)
        {
            var buffer = new byte[ReadBufferSize];
            try
            {
                var stream = client.GetStream();
                while (!_cts.IsCancellationRequested)
                {
                    int read = await stream.ReadAsync(buffer, 0, buffer.Length, _cts.Token);
                    if (read <= 0) break;
                    Send(streamId, TunnelFrame.Data, buffer, 0, read);
                }
            }
            catch (Exception) { }
            // The id may already name a newer connection, opened after this one was closed.
            TcpClient current;
            if (_streams.TryGetValue(streamId, out current) && current == client)
                CloseStream(streamId, notifyPeer: true);
        }

        private void CloseStream(ushort streamId, bool notifyPeer)
        {
            TcpClient client;
            if (!_streams.TryRemove(streamId, out client)) return;

            byte ignored;
            LocalEndpoints.TryRemove(client.Client.LocalEndPoint.ToString(), out ignored);
            client.Dispose();

            if (notifyPeer)
                Send(streamId, TunnelFrame.Close, Array.Empty<byte>(), 0, 0);
        }

        private void Send(ushort streamId, byte flag, byte[] payload, int offset, int count)
        {
            if (_closed != 0) return;

            // Encoding happens under the lock as well as queueing, so frames are
            // queued in the order they were encoded. The queue keeps a slow send
            // from blocking a reader.
            lock (_sendLock)
            {
                var wire = _encoder.Encode(TunnelFrame.Build(streamId, flag, payload, offset, count));
                try { _outbound.Add(wire); }
                catch (InvalidOperationException) { /* closed between the check and here */ }
            }
        }

        private async Task SendLoop()
        {
            try
            {
                foreach (var wire in _outbound.GetConsumingEnumerable(_cts.Token))
                {
                    await _hub.SendAsync("Send", wire, _cts.Token);
                    Interlocked.Add(ref _bytesSent, wire.Length);
                }
            }
            catch (Exception ex)
            {
                // Not a failure after cancellation: Close cancels the token first,
                // so the cancel-time exception is expected.
                if (!_cts.IsCancellationRequested)
                {
                    RelayLost = true;
                    Close("send failed: " + ex.Message);
                }
            }
        }

        private void Close(string reason)
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;

            Log.InfoFormat("Relay tunnel closed ({0})", reason);
            if (_peerTimer != null) _peerTimer.Dispose();

            _outbound.CompleteAdding();
            _cts.Cancel();

            // Snapshot the keys rather than fighting the open handler, which may
            // still be adding one; anything added after the snapshot closes when
            // its read loop notices the cancellation.
            foreach (var streamId in new List<ushort>(_streams.Keys))
                CloseStream(streamId, notifyPeer: false);

            var hub = _hub;
            if (hub != null) hub.DisposeAsync();

            var handler = Closed;
            if (handler != null) handler(this);
        }

        public void Dispose()
        {
            Close("disposed");
        }
    }
}
