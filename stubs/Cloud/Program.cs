/*
 * STAND-IN for the cloud service the PC program talks to, which can't be had here: pairing
 * sessions, the relay list, the PC hub, relay tunnels and standby. With "phone" it plays a phone
 * instead, through the program's own Crypto and TunnelCodec.
 *   dotnet run --project stubs/Cloud [-- --urls http://localhost:5080]
 *   dotnet run --project stubs/Cloud -- phone pair CODE [NAME]
 *   dotnet run --project stubs/Cloud -- phone send METHOD PATH [BODY] [Header:Value ...]
 * The phone reaches the service at $CLOUD_API_BASE_URL (default http://localhost:5080) and keeps
 * its link in $PHONE_STATE (default phone.json).
 * Served:
 *   POST /api/pair/sessions {codeHash, salt, blob, pcId}: 201, or 409 for a code hash in use
 *   GET, DELETE /api/pair/sessions/{codeHash}: what a phone holding the code opens, and its removal
 *   GET /api/relays: [{url}], this service being its own relay; GET /ping
 *   /hubs/pc (SignalR, MessagePack): Register(pcId, version) -> bool,
 *     HandshakeReply(sessionId, ok, envR, relayUrl) -> {ticket, standbyToken}; sends HandshakeRequest
 *   POST /api/handshake {pcId, deviceId, nonceA, env, pairing}: a phone's handshake, handed to the
 *     PC by its hub connection or else its standby socket; answers {ok, envR, relayUrl, ticket}
 *   /relay (SignalR, MessagePack): Join(ticket) -> {ok, peerPresent, reason}, Send(frame); sends
 *     Recv(frame), PeerJoined, PeerLeft to the other end of the tunnel the ticket belongs to
 *   /standby (WebSocket, "Authorization: Bearer <standby token>"): "ping" every minute, a
 *     {t: "handshake", ...} frame per handshake, {t: "reply", ...} back from the PC
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Services;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

if (args.Length > 1 && args[0] == "phone")
{
    try { return await Phone.Run(args); }
    catch (Exception e) when (e is InvalidOperationException || e is HttpRequestException) { Console.Error.WriteLine(e.Message); return 1; }
}

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");
builder.Services.AddSignalR().AddMessagePackProtocol();
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/api/pair/sessions", (JsonObject session) =>
    Cloud.Sessions.TryAdd((string)session["codeHash"] ?? "", session) ? Results.StatusCode(201) : Results.Conflict());
app.MapGet("/api/pair/sessions/{codeHash}", (string codeHash) =>
    Cloud.Sessions.TryGetValue(codeHash, out var session) ? Results.Ok(session) : Results.NotFound());
app.MapDelete("/api/pair/sessions/{codeHash}", (string codeHash) =>
    Cloud.Sessions.TryRemove(codeHash, out _) ? Results.NoContent() : Results.NotFound());
app.MapGet("/api/relays", (HttpRequest request) => new[] { new { url = request.Scheme + "://" + request.Host } });
app.MapGet("/ping", () => "pong");
app.MapPost("/api/handshake", Cloud.Handshake);
app.Map("/standby", Cloud.Standby);
app.MapHub<PcHub>("/hubs/pc");
app.MapHub<RelayHub>("/relay");
app.Run();
return 0;

sealed class Tunnel
{
    public readonly string PcTicket = Crypto.RandomHexId(), AppTicket = Crypto.RandomHexId();
    public string PcConnection, AppConnection;
    public string PeerOf(string connection) { lock (this) return connection == PcConnection ? AppConnection : PcConnection; }
}

sealed class Pending
{
    public string PcId;
    public Tunnel Tunnel = new Tunnel();
    public TaskCompletionSource<JsonObject> Reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

static class Cloud
{
    static readonly TimeSpan ReplyWait = TimeSpan.FromSeconds(15);
    public static readonly ConcurrentDictionary<string, JsonObject> Sessions = new();
    public static readonly ConcurrentDictionary<string, string> PcConnections = new();   // pcId -> hub connection
    public static readonly ConcurrentDictionary<string, WebSocket> StandbySockets = new(); // pcId -> socket
    public static readonly ConcurrentDictionary<string, string> StandbyTokens = new();     // token -> pcId
    public static readonly ConcurrentDictionary<string, Pending> Handshakes = new();       // sessionId -> pending
    public static readonly ConcurrentDictionary<string, Tunnel> Tickets = new();

    // 56 random bytes with the expiry, in Unix seconds 30 days ahead, big-endian at bytes 16 to 23.
    public static string NewStandbyToken(string pcId)
    {
        var bytes = Crypto.RandomBytes(56);
        long expiry = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
        for (int i = 0; i < 8; i++) bytes[16 + i] = (byte)(expiry >> (56 - 8 * i));
        var token = Crypto.Base64Url(bytes);
        StandbyTokens[token] = pcId;
        return token;
    }

    // The PC's answer to a handshake: an accepted one opens the tunnel its two tickets join.
    public static Pending Complete(string sessionId, bool ok, string envR, string relayUrl)
    {
        if (!Handshakes.TryGetValue(sessionId ?? "", out var pending)) return null;
        if (ok)
        {
            Tickets[pending.Tunnel.PcTicket] = pending.Tunnel;
            Tickets[pending.Tunnel.AppTicket] = pending.Tunnel;
        }
        pending.Reply.TrySetResult(new JsonObject { ["ok"] = ok, ["envR"] = envR, ["relayUrl"] = relayUrl, ["ticket"] = ok ? pending.Tunnel.AppTicket : null });
        return pending;
    }

    public static async Task<IResult> Handshake(JsonObject ask, IHubContext<PcHub> hub)
    {
        string sessionId = Crypto.RandomHexId(), pcId = (string)ask["pcId"] ?? "";
        var pending = new Pending { PcId = pcId };
        Handshakes[sessionId] = pending;
        try
        {
            string deviceId = (string)ask["deviceId"], nonceA = (string)ask["nonceA"], env = (string)ask["env"];
            if (PcConnections.TryGetValue(pcId, out var connection))
                await hub.Clients.Client(connection).SendAsync("HandshakeRequest", sessionId, deviceId, nonceA, env, (bool?)ask["pairing"] ?? false);
            else if (StandbySockets.TryGetValue(pcId, out var socket))
                await SendText(socket, JsonSerializer.Serialize(new { t = "handshake", sessionId, deviceId, nonceA, env,
                    pcTicket = pending.Tunnel.PcTicket, standbyToken = NewStandbyToken(pcId) }));
            else return Results.NotFound(new { error = "pc_offline" });
            var reply = await pending.Reply.Task.WaitAsync(ReplyWait);
            return Results.Ok(reply);
        }
        catch (TimeoutException) { return Results.StatusCode(504); }
        finally { Handshakes.TryRemove(sessionId, out _); }
    }

    public static async Task Standby(HttpContext context)
    {
        string auth = context.Request.Headers.Authorization.ToString();
        if (!context.WebSockets.IsWebSocketRequest || !auth.StartsWith("Bearer ") || !StandbyTokens.TryGetValue(auth.Substring(7), out var pcId))
        {
            context.Response.StatusCode = 401;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        if (StandbySockets.TryGetValue(pcId, out var old))
            await old.CloseOutputAsync((WebSocketCloseStatus)4001, "replaced", CancellationToken.None);
        StandbySockets[pcId] = socket;
        using var stop = new CancellationTokenSource();
        var pings = Task.Run(async () =>
        {
            for (; !stop.IsCancellationRequested; await Task.Delay(TimeSpan.FromMinutes(1), stop.Token))
                await SendText(socket, "ping");
        });
        try
        {
            var buffer = new byte[64 * 1024];
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                var text = Encoding.UTF8.GetString(buffer, 0, result.Count);
                if (text == "pong") continue;
                var frame = JsonNode.Parse(text);
                if ((string)frame["t"] == "reply")
                    Complete((string)frame["sessionId"], (bool?)frame["ok"] ?? false, (string)frame["envR"], (string)frame["relayUrl"]);
            }
        }
        catch (WebSocketException) { }
        finally
        {
            stop.Cancel();
            StandbySockets.TryRemove(new KeyValuePair<string, WebSocket>(pcId, socket));
        }
    }

    // A socket takes one send at a time.
    static readonly SemaphoreSlim Sending = new(1, 1);

    static async Task SendText(WebSocket socket, string text)
    {
        await Sending.WaitAsync();
        try { await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { Sending.Release(); }
    }
}

sealed class PcHub : Hub
{
    public bool Register(string pcId, int version)
    {
        if (pcId != Context.GetHttpContext()?.Request.Query["pcId"].ToString()) return false;
        Cloud.PcConnections[pcId] = Context.ConnectionId;
        return true;
    }

    public Dictionary<string, object> HandshakeReply(string sessionId, bool ok, string envR, string relayUrl)
    {
        var pending = Cloud.Complete(sessionId, ok, envR, relayUrl);
        if (pending == null) return null;
        return new Dictionary<string, object>
        {
            ["ticket"] = ok ? pending.Tunnel.PcTicket : "",
            ["standbyToken"] = Cloud.NewStandbyToken(pending.PcId),
        };
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        foreach (var entry in Cloud.PcConnections.Where(e => e.Value == Context.ConnectionId))
            Cloud.PcConnections.TryRemove(entry);
        return base.OnDisconnectedAsync(exception);
    }
}

sealed class RelayHub : Hub
{
    public async Task<Dictionary<string, object>> Join(string ticket)
    {
        if (!Cloud.Tickets.TryGetValue(ticket ?? "", out var tunnel))
            return new Dictionary<string, object> { ["ok"] = false, ["peerPresent"] = false, ["reason"] = "unknown_ticket" };
        lock (tunnel)
        {
            if (ticket == tunnel.PcTicket) tunnel.PcConnection = Context.ConnectionId;
            else tunnel.AppConnection = Context.ConnectionId;
        }
        Context.Items["tunnel"] = tunnel;
        var peer = tunnel.PeerOf(Context.ConnectionId);
        if (peer != null) await Clients.Client(peer).SendAsync("PeerJoined");
        return new Dictionary<string, object> { ["ok"] = true, ["peerPresent"] = peer != null };
    }

    public Task Send(byte[] frame)
    {
        var peer = (Context.Items["tunnel"] as Tunnel)?.PeerOf(Context.ConnectionId);
        return peer == null ? Task.CompletedTask : Clients.Client(peer).SendAsync("Recv", frame);
    }

    public override async Task OnDisconnectedAsync(Exception exception)
    {
        if (Context.Items["tunnel"] is Tunnel tunnel)
        {
            var peer = tunnel.PeerOf(Context.ConnectionId);
            Cloud.Tickets.TryRemove(tunnel.PcTicket, out _);
            Cloud.Tickets.TryRemove(tunnel.AppTicket, out _);
            if (peer != null) await Clients.Client(peer).SendAsync("PeerLeft");
        }
        await base.OnDisconnectedAsync(exception);
    }
}

// The phone's end: a handshake through the service, then HTTP requests to the PC's local server
// over one relay tunnel, framed and sealed as TunnelCodec does it.
sealed class Phone : IAsyncDisposable
{
    static readonly string CloudUrl = Environment.GetEnvironmentVariable("CLOUD_API_BASE_URL") ?? "http://localhost:5080";
    static readonly string StatePath = Environment.GetEnvironmentVariable("PHONE_STATE") ?? "phone.json";
    static readonly HttpClient Http = new HttpClient();
    static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text);

    HubConnection _hub;
    TunnelEncoder _encoder;
    TunnelDecoder _decoder;
    readonly TaskCompletionSource _peer = new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly BlockingCollection<byte[]> _frames = new();
    ushort _stream;

    public static async Task<int> Run(string[] args)
    {
        if (args[1] == "pair" && args.Length > 2)
        {
            string code = args[2].ToUpperInvariant().Replace("-", ""), name = args.Length > 3 ? args[3] : "Phone script";
            var session = JsonNode.Parse(await Http.GetStringAsync(CloudUrl + "/api/pair/sessions/" + Crypto.ToHex(Crypto.Sha256(Utf8(code)))));
            var k = Crypto.Hkdf(Utf8(code), Crypto.FromBase64Url((string)session["salt"]), Crypto.PairInfo, 32);
            var inner = JsonNode.Parse(Crypto.OpenEnvelope(k, (string)session["blob"]));
            var secret = Crypto.FromBase64Url((string)inner["s"]);
            string pcId = (string)inner["pcId"], deviceId = Crypto.RandomHexId();
            await using var phone = await Open(pcId, deviceId, secret, name, true);
            var nonce = Crypto.RandomBytes(16);
            var (status, body) = await phone.Request("POST", "/pair", JsonSerializer.Serialize(new
            {
                device_id = deviceId, device_name = name, nonce = Crypto.Base64Url(nonce),
                proof = Crypto.Base64Url(Crypto.HmacSha256(secret, Crypto.Concat(Utf8(deviceId), nonce))),
            }), new string[0]);
            if (status != 200) { Console.Error.WriteLine("pairing refused: " + status + " " + body); return 1; }
            var linked = JsonNode.Parse(Crypto.OpenEnvelope(secret, (string)JsonNode.Parse(body)["env"]));
            File.WriteAllText(StatePath, JsonSerializer.Serialize(new { pcId, deviceId, name, key = (string)linked["key"] }));
            Console.WriteLine("paired with " + inner["name"] + " (candidates " + inner["candidates"].ToJsonString() + ", port " + inner["port"] + ") as " + deviceId);
            return 0;
        }
        if (args[1] == "send" && args.Length > 3)
        {
            var state = JsonNode.Parse(File.ReadAllText(StatePath));
            string deviceId = (string)state["deviceId"];
            await using var phone = await Open((string)state["pcId"], deviceId, Crypto.FromBase64Url((string)state["key"]), (string)state["name"], false);
            var headers = args.Skip(5).Append("X-TSGPS-Device: " + deviceId);
            var (status, body) = await phone.Request(args[2], args[3], args.Length > 4 ? args[4] : "", headers);
            Console.WriteLine(status);
            Console.WriteLine(body);
            return status < 400 ? 0 : 1;
        }
        Console.Error.WriteLine("usage: phone pair CODE [NAME] | phone send METHOD PATH [BODY] [Header:Value ...]");
        return 2;
    }

    static async Task<Phone> Open(string pcId, string deviceId, byte[] key, string name, bool pairing)
    {
        var nonceA = Crypto.Base64Url(Crypto.RandomBytes(16));
        var env = Crypto.SealEnvelope(key, JsonSerializer.Serialize(new { nonceA, deviceName = name }));
        using var response = await Http.PostAsJsonAsync(CloudUrl + "/api/handshake", new { pcId, deviceId, nonceA, env, pairing });
        var answer = JsonNode.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode || (bool?)answer?["ok"] != true)
            throw new InvalidOperationException("handshake refused: " + (int)response.StatusCode + " " + answer?.ToJsonString());
        var reply = JsonNode.Parse(Crypto.OpenEnvelope(key, (string)answer["envR"]));
        var okm = Crypto.Hkdf(key, Crypto.Concat(Crypto.FromBase64Url(nonceA), Crypto.FromBase64Url((string)reply["nonceB"])), Crypto.RelayInfo, 128);
        var phone = new Phone
        {
            _encoder = new TunnelEncoder(okm.Take(32).ToArray(), TunnelEncoder.AppToPc),
            _decoder = new TunnelDecoder(okm.Skip(32).Take(32).ToArray(), TunnelEncoder.PcToApp),
            _hub = new HubConnectionBuilder().WithUrl((string)reply["relayUrl"] + "/relay").AddMessagePackProtocol().Build(),
        };
        phone._hub.On<byte[]>("Recv", wire => phone._frames.Add(phone._decoder.Decode(wire)));
        phone._hub.On("PeerJoined", () => phone._peer.TrySetResult());
        await phone._hub.StartAsync();
        var joined = await phone._hub.InvokeAsync<Dictionary<string, object>>("Join", (string)answer["ticket"]);
        if (!(bool)joined["ok"]) throw new InvalidOperationException("join refused: " + joined["reason"]);
        if ((bool)joined["peerPresent"]) phone._peer.TrySetResult();
        await phone._peer.Task.WaitAsync(TimeSpan.FromSeconds(15));
        return phone;
    }

    // One HTTP/1.1 exchange on a new tunnel stream: the answer is what arrives until the PC closes it.
    async Task<(int, string)> Request(string method, string path, string body, IEnumerable<string> headers)
    {
        ushort stream = ++_stream;
        var bytes = Utf8(body);
        var head = method + " " + path + " HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\nContent-Type: application/json\r\nContent-Length: "
            + bytes.Length + "\r\n" + string.Concat(headers.Select(h => h + "\r\n")) + "\r\n";
        await Send(stream, TunnelFrame.Open, new byte[0]);
        await Send(stream, TunnelFrame.Data, Crypto.Concat(Utf8(head), bytes));
        var answer = new MemoryStream();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            var frame = _frames.Take(timeout.Token);
            if (TunnelFrame.StreamId(frame) != stream) continue;
            if (frame[2] == TunnelFrame.Close) break;
            answer.Write(frame, TunnelFrame.HeaderSize, frame.Length - TunnelFrame.HeaderSize);
        }
        var text = Encoding.UTF8.GetString(answer.ToArray());
        int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        return (int.Parse(text.Split(' ')[1]), split < 0 ? "" : text.Substring(split + 4));
    }

    Task Send(ushort stream, byte flag, byte[] payload) =>
        _hub.SendAsync("Send", _encoder.Encode(TunnelFrame.Build(stream, flag, payload, 0, payload.Length)));

    public async ValueTask DisposeAsync() => await _hub.DisposeAsync();
}
