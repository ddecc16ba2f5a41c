/*
 * Runs at most one pairing code at a time against a web relay. GenerateAsync drops any previous
 * session, then CreateAsync seals the PC's id, name, address candidates, port and a fresh 32-byte
 * secret under a key derived from a random six-character code, and posts the result to the relay,
 * indexed by the code's SHA-256 hash. The new session becomes Current with a one-shot timer, and
 * it ends through Expire, Cancel or a successful TryComplete, which checks an HMAC proof made with
 * the secret. Each of these paths asks the relay to delete the entry in the background, and all
 * state changes happen under one lock.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gallaren.Ets.Telemetry.Server.Helpers;
using log4net;
using Newtonsoft.Json;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    /// <summary>
    /// Mutable record of one session; TryComplete sets Used under the service lock, after which
    /// Live and Expire ignore the session.
    /// </summary>
    public sealed class PairingSession
    {
        /// <summary>
        /// Sealed into the relay envelope and passed to ConnectPayload.BuildUri; pairing proofs are
        /// HMACs keyed with it.
        /// </summary>
        public byte[] Secret;
        public string Code;          // plaintext — display only, by design
        public string CodeHash;      // keys the remote entry and its DELETE
        public DateTime ExpiresAt;
        public string QrPayload;
        public bool Used;
    }

    public sealed class PairingSessionService : IDisposable
    {
        /// <summary>
        /// Six symbols drawn from these 32 give 32^6 = 1,073,741,824 possible codes.
        /// </summary>
        public const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";  // no 0/O/1/I
        public const int CodeLength = 6;
        /// <summary>
        /// Number of codes tried while the relay keeps answering 409 Conflict.
        /// </summary>
        const int CreateAttempts = 5;

        static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        string _apiBaseUrl;
        readonly string _pcId;
        readonly int _port;
        /// <summary>
        /// Called once per CreateAsync, so every retry and the QR payload share one list.
        /// </summary>
        readonly Func<IReadOnlyList<string>> _candidates;
        readonly TimeSpan _ttl;
        /// <summary>
        /// A request that exceeds ten seconds throws, and GenerateAsync turns that into Error.
        /// </summary>
        readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        readonly object _lock = new object();
        Timer _expiryTimer;

        public event Action StateChanged;
        public PairingState State { get; private set; }
        public PairingSession Current { get; private set; }

        public PairingSessionService(string apiBaseUrl, string pcId, int port,
                                     Func<IReadOnlyList<string>> candidates, TimeSpan ttl)
        {
            _apiBaseUrl = apiBaseUrl;
            _pcId = pcId;
            _port = port;
            _candidates = candidates;
            _ttl = ttl;
        }

        public string PcName { get { return Environment.MachineName; } }

        public TimeSpan Remaining
        {
            get
            {
                var s = Current;
                if (s == null) return TimeSpan.Zero;
                var r = s.ExpiresAt - DateTime.UtcNow;
                // A session past ExpiresAt that the timer has not yet handled reads zero rather
                // than a negative time.
                return r < TimeSpan.Zero ? TimeSpan.Zero : r;
            }
        }

        // The live session, or null. A verification racing the expiry timer is decided under
        // the same lock the timer takes.
        public PairingSession Live
        {
            get
            {
                lock (_lock)
                {
                    var s = Current;
                    // ExpiresAt is checked here directly, so a proof arriving after expiry but
                    // before the timer fires is already rejected.
                    return State == PairingState.Active && s != null && !s.Used && DateTime.UtcNow < s.ExpiresAt ? s : null;
                }
            }
        }

        public byte[] LiveSecret { get { return Live?.Secret; } }

        // Cancels any live session first, then creates a new one.
        public async Task GenerateAsync()
        {
            PairingSession old;
            lock (_lock)
            {
                old = Current;   // cancel and replace
                Current = null;
                SetState(PairingState.Generating);
            }
            // The old timer keeps running until a new session arrives, but Expire ignores it
            // because Current no longer refers to the old session.
            if (old != null) DeleteRemote(old.CodeHash);

            try
            {
                // Awaited without the lock; while State is Generating, Live returns null, so no
                // proof can complete.
                var session = await CreateAsync();
                lock (_lock)
                {
                    Current = session;
                    _expiryTimer?.Dispose();
                    // Fires once after _ttl; the lambda captures this session so that Expire can
                    // tell whether it is still current.
                    _expiryTimer = new Timer(_ => Expire(session), null, _ttl, Timeout.InfiniteTimeSpan);
                    SetState(PairingState.Active);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Pairing session could not be created", ex);
                // Any failure, including five clashing codes or a timeout, ends in Error with
                // Current null.
                lock (_lock) SetState(PairingState.Error);
            }
        }

        async Task<PairingSession> CreateAsync()
        {
            // The secret is chosen once; each retry draws a fresh code and salt but reuses it.
            var secret = Crypto.RandomBytes(32);
            var candidates = _candidates();

            for (int attempt = 0; attempt < CreateAttempts; attempt++)
            {
                var code = RandomCode();
                var salt = Crypto.RandomBytes(16);
                var codeHash = Crypto.Sha256(Encoding.UTF8.GetBytes(code));

                var inner = JsonConvert.SerializeObject(new { pcId = _pcId, name = PcName, candidates, port = _port, s = Crypto.Base64Url(secret) });
                // Only the hash and the salt are sent in the clear; anyone holding the code can
                // recompute this HKDF key from code and salt to open the envelope.
                var k = Crypto.Hkdf(Encoding.UTF8.GetBytes(code), salt, Crypto.PairInfo, 32);
                var envelope = Crypto.SealEnvelope(k, inner);

                var body = JsonConvert.SerializeObject(new
                {
                    codeHash = Crypto.ToHex(codeHash),
                    salt = Crypto.Base64Url(salt),
                    blob = envelope,
                    pcId = _pcId,
                });
                using (var res = await _http.PostAsync(_apiBaseUrl + "/api/pair/sessions",
                                                new StringContent(body, Encoding.UTF8, "application/json")))
                {
                    if (res.StatusCode == System.Net.HttpStatusCode.Conflict) continue;   // 409: retry with a new code
                    if (res.StatusCode != System.Net.HttpStatusCode.Created)
                        throw new HttpRequestException($"POST /api/pair/sessions returned {(int)res.StatusCode}");
                }

                // ExpiresAt counts from after the POST succeeds, close to when GenerateAsync
                // starts the timer with the same _ttl.
                return new PairingSession
                {
                    Secret = secret,
                    Code = code,
                    CodeHash = Crypto.ToHex(codeHash),
                    ExpiresAt = DateTime.UtcNow + _ttl,
                    QrPayload = ConnectPayload.BuildUri(_pcId, secret, PcName, _port, candidates, code),
                };
            }
            throw new InvalidOperationException("Every pairing code clashed");
        }

        /// <summary>
        /// Runs on a thread-pool thread. Current stays set, so Remaining reads zero and Live
        /// returns null until Cancel or GenerateAsync replaces it.
        /// </summary>
        void Expire(PairingSession session)
        {
            lock (_lock)
            {
                if (!ReferenceEquals(Current, session) || session.Used) return;   // a race with Cancel: Cancel wins
                SetState(PairingState.Expired);
            }
            DeleteRemote(session.CodeHash);   // best-effort hygiene
        }

        public void Cancel()
        {
            PairingSession old;
            lock (_lock)
            {
                old = Current;
                Current = null;
                _expiryTimer?.Dispose();
                _expiryTimer = null;
                SetState(PairingState.Idle);   // Idle, not Done — Done means a device joined
            }
            if (old != null) DeleteRemote(old.CodeHash);
        }

        // A device proved knowledge of the secret for the LIVE session. Exactly one completion
        // per session: the secret is handed to the caller once.
        public bool TryComplete(string deviceId, string proof, string nonce, out byte[] secret)
        {
            secret = null;
            PairingSession session;
            lock (_lock)
            {
                session = Live;   // expired/idle/used all mean "return false"
                if (session == null) return false;

                byte[] n, p;
                try { n = Crypto.FromBase64Url(nonce); p = Crypto.FromBase64Url(proof); }
                catch (FormatException) { return false; }

                // Same construction as the unlink proof in LinkedDeviceStore, HMAC-SHA256 over the
                // UTF-8 deviceId bytes followed by the raw nonce, but keyed with the session
                // secret.
                var expected = Crypto.HmacSha256(session.Secret, Crypto.Concat(Encoding.UTF8.GetBytes(deviceId), n));
                if (!Crypto.ConstantTimeEquals(expected, p)) return false;

                session.Used = true;             // one completion per session
                Current = null;
                // Current is cleared and the timer disposed inside the lock, so a concurrent
                // Expire or a second proof finds no live session.
                _expiryTimer?.Dispose();
                _expiryTimer = null;
                SetState(PairingState.Done);
            }
            // session is a local reference, so clearing Current does not affect reading its secret
            // after the lock.
            secret = session.Secret;
            DeleteRemote(session.CodeHash);   // the code is dead the instant it has paired once
            return true;
        }

        // Never UI-critical; failures are only logged.
        void DeleteRemote(string codeHash)
        {
            var url = _apiBaseUrl + "/api/pair/sessions/" + codeHash;
            // The caller never waits; the response is disposed, and the hex codeHash needs no URL
            // escaping.
            Task.Run(async () =>
            {
                try { (await _http.DeleteAsync(url)).Dispose(); }
                catch (Exception ex) { Log.Debug("Pairing session delete failed: " + ex.Message); }
            });
        }

        /// <summary>
        /// Every caller holds _lock here, so StateChanged handlers run under that lock on whichever
        /// thread made the change, including the timer's.
        /// </summary>
        void SetState(PairingState state)
        {
            State = state;
            StateChanged?.Invoke();
        }

        static string RandomCode()
        {
            // One random byte per character: byte 200 gives 200 % 32 = 8, which is 'J', and byte
            // 33 gives 1, which is 'B'.
            var b = Crypto.RandomBytes(CodeLength);
            var chars = new char[CodeLength];
            for (int i = 0; i < CodeLength; i++) chars[i] = CodeAlphabet[b[i] % CodeAlphabet.Length];   // 32 | 256, no bias
            return new string(chars);
        }

        public void Dispose()
        {
            _expiryTimer?.Dispose();
            _http.Dispose();
        }
    }
}
