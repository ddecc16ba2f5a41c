using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Services;
using log4net;
using Newtonsoft.Json;
using FenraLix.VoiceFx;

namespace Gallaren.Ets.Telemetry.Server.Controllers
{
    // Voice endpoints for a linked device. Every route except hello needs a hello first,
    // which is what hands the server the device's cache key.
    public sealed class VoiceEndpoints
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int MaxClipsPerPrompt = 8;
        private const int MaxClipsPerUpload = 256;
        private const int MaxReqIdLength = 64;
        private const int MaxFadeMs = 2_000;
        private const float MaxGain = 2f;
        // How long a cancelled play id stays remembered, so a play that is still being prepared
        // when its stop arrives is dropped.
        private static readonly TimeSpan CancelledFor = TimeSpan.FromSeconds(30);

        private readonly LinkedDeviceStore _devices;
        private readonly VoiceCache _cache;
        private readonly IVoiceAudio _audio;
        private readonly ConcurrentDictionary<string, DateTime> _cancelled = new ConcurrentDictionary<string, DateTime>();
        // Held around IVoiceAudio.PlayPrompt and StopPrompt, so a stop that arrives while a play
        // is still being prepared cannot be overtaken by that play. PlayEffect does not take it.
        private readonly object _playLock = new object();

        public VoiceEndpoints(LinkedDeviceStore devices, VoiceCache cache, IVoiceAudio audio)
        {
            _devices = devices;
            _cache = cache;
            _audio = audio;

            devices.Revoked += cache.Forget;
        }

        // body { env, pc_id }
        public VoiceReply Hello(string deviceId, string body)
        {
            var req = Parse<HelloRequest>(body);
            if (req == null)
            {
                return VoiceReply.Error(400, "invalid_request");
            }

            var key = deviceId == null ? null : _devices.GetKey(deviceId);
            if (key == null || req.PcId != _devices.PcId || string.IsNullOrEmpty(req.Env))
            {
                return VoiceReply.Error(403, "not_linked");
            }

            // The cache key is inside the envelope sealed with the device's link key.
            byte[] cacheKey;
            try
            {
                var payload = JsonConvert.DeserializeObject<HelloPayload>(
                    Crypto.OpenEnvelope(Crypto.VoiceHelloKey(key), req.Env));
                cacheKey = Crypto.FromBase64Url(payload == null ? "" : payload.CacheKey ?? "");
            }
            catch (Exception e)
            {
                Log.WarnFormat("Voice hello from {0} did not open: {1}", deviceId, e.Message);
                return VoiceReply.Error(403, "not_linked");
            }

            if (cacheKey.Length != 32)
            {
                return VoiceReply.Error(403, "not_linked");
            }

            var held = _cache.Hello(deviceId, cacheKey);
            Log.InfoFormat("Voice hello from {0}: {1} clips cached", deviceId, held.Count);

            return VoiceReply.Ok(new
            {
                v = 1,
                ids = held
            });
        }

        // body { req_id, ids, gain?, lead_in_ms?, then_id?, then_pause_ms?, fx? }
        public VoiceReply Play(string deviceId, string body)
        {
            var sw = Stopwatch.StartNew();
            var req = Parse<PlayRequest>(body);

            // An fx block must name a known effect, carry a seed and name every sound it uses,
            // otherwise the whole request is refused.
            if (req == null || req.Ids == null || req.Ids.Count == 0 || req.Ids.Count > MaxClipsPerPrompt ||
                (req.ReqId != null && req.ReqId.Length > MaxReqIdLength) ||
                (req.Fx != null && !req.Fx.IsValid()))
            {
                return VoiceReply.Error(400, "invalid_request");
            }

            if (deviceId == null || !_cache.HasKey(deviceId))
            {
                return VoiceReply.Error(401, "hello_required");
            }

            // The device already cancelled this play.
            if (req.ReqId != null && _cancelled.ContainsKey(req.ReqId))
            {
                Log.InfoFormat("Voice play {0} dropped: the device already gave up on it", req.ReqId);
                return VoiceReply.Error(410, "cancelled");
            }

            var ids = req.ThenId == null
                ? req.Ids
                : req.Ids.Concat(new[] { req.ThenId }).ToList();

            // The effect's sounds are cached like any other clip, so a missing one is reported
            // the same way: 409 with the list.
            var needed = req.Fx == null ? ids : ids.Concat(req.Fx.Used().Select(s => req.Fx.Sounds[s])).ToList();

            ClipSet set;
            var fail = Resolve(deviceId, needed, out set);
            if (fail != null)
            {
                return fail;
            }

            short[] pcm;
            int sampleRate;
            long fxMs = 0;
            try
            {
                var clips = req.Ids.Select(id => set.Clips[id]).ToList();
                var then = req.ThenId == null ? null : set.Clips[req.ThenId];

                var joined = VoiceDecoder.Join(clips, then, req.ThenPauseMs, out sampleRate);

                // The effect runs on the joined prompt, before the lead-in is added.
                if (req.Fx != null)
                {
                    var fxTimer = Stopwatch.StartNew();
                    joined = VoiceFxRenderer.Render(joined, sampleRate, req.Fx.Id, req.Fx.Values, req.Fx.Seed.Value, Sounds(req.Fx, set, sampleRate)).Samples;
                    fxMs = fxTimer.ElapsedMilliseconds;
                }

                pcm = VoiceDecoder.ToPcm16(joined, req.LeadInMs, sampleRate, Gain(req.Gain));

                // A play that raced its own cancel is dropped here.
                lock (_playLock)
                {
                    if (req.ReqId != null && _cancelled.ContainsKey(req.ReqId))
                    {
                        Log.InfoFormat("Voice play {0} dropped: stopped while it was being prepared", req.ReqId);
                        return VoiceReply.Error(410, "cancelled");
                    }

                    _audio.PlayPrompt(req.ReqId, pcm, sampleRate);
                }
            }
            catch (Exception e)
            {
                Log.Error("Voice play " + req.ReqId + " failed", e);
                return VoiceReply.Error(503, "audio");
            }

            int totalMs = (int)((long)pcm.Length * 1000 / sampleRate);

            Log.InfoFormat("Voice play {0}: {1} clips, {2}, {3} ms of audio, started in {4} ms",
                req.ReqId, ids.Count, req.Fx == null ? "no effect" : "effect " + req.Fx.Id + " rendered in " + fxMs + " ms", totalMs, sw.ElapsedMilliseconds);

            return VoiceReply.Ok(new { durationMs = totalMs, startMs = (int)sw.ElapsedMilliseconds });
        }

        // body { id, gain? }
        public VoiceReply Effect(string deviceId, string body)
        {
            var req = Parse<EffectRequest>(body);
            if (req == null || req.Id == null)
            {
                return VoiceReply.Error(400, "invalid_request");
            }

            if (deviceId == null || !_cache.HasKey(deviceId))
            {
                return VoiceReply.Error(401, "hello_required");
            }

            // The sound file is cached like a clip, so a missing one is reported the same way.
            ClipSet set;
            var fail = Resolve(deviceId, new List<string> { req.Id }, out set);
            if (fail != null)
            {
                return fail;
            }

            short[] pcm;
            int sampleRate;
            try
            {
                var clip = set.Clips[req.Id];
                pcm = VoiceDecoder.ToPcm16(VoiceDecoder.Join(new[] { clip }, null, 0, out sampleRate), 0, sampleRate, Gain(req.Gain));
                _audio.PlayEffect(pcm, sampleRate);
            }
            catch (Exception e)
            {
                Log.Error("Voice effect failed", e);
                return VoiceReply.Error(503, "audio");
            }

            Log.InfoFormat("Voice effect {0}", req.Id);
            return VoiceReply.Ok(new { durationMs = (int)((long)pcm.Length * 1000 / sampleRate) });
        }

        // body { clips: [{ id, blob }, ...] }
        public VoiceReply Clips(string deviceId, string body)
        {
            var req = Parse<ClipsRequest>(body);
            if (req == null || req.Clips == null || req.Clips.Count == 0 || req.Clips.Count > MaxClipsPerUpload ||
                req.Clips.Contains(null))
            {
                return VoiceReply.Error(400, "invalid_request");
            }

            if (deviceId == null || !_cache.HasKey(deviceId))
            {
                return VoiceReply.Error(401, "hello_required");
            }

            var stored = new List<string>();
            var rejected = new List<string>();
            long storedBytes = 0;

            foreach (var clip in req.Clips)
            {
                try
                {
                    if (!VoiceCache.IsClipId(clip.Id) || string.IsNullOrEmpty(clip.Blob))
                    {
                        throw new InvalidDataException("not a clip id or no blob");
                    }

                    var blob = Crypto.FromBase64Url(clip.Blob);
                    _cache.Store(deviceId, clip.Id, blob);
                    stored.Add(clip.Id);
                    storedBytes += blob.Length;
                }
                catch (Exception e)
                {
                    Log.WarnFormat("Voice clip {0} from {1} rejected: {2}", clip.Id, deviceId, e.Message);
                    rejected.Add(clip.Id);
                }
            }

            Log.InfoFormat("Voice clips from {0}: {1} stored ({2} B), {3} rejected",
                deviceId, stored.Count, storedBytes, rejected.Count);

            return VoiceReply.Ok(new { stored, rejected });
        }

        // body { req_id?, fade_ms? }
        //
        // Silences the current prompt, or just the prompt with this req_id.
        public VoiceReply Stop(string deviceId, string body)
        {
            var req = Parse<StopRequest>(body) ?? new StopRequest();

            if (deviceId == null || !_cache.HasKey(deviceId))
            {
                return VoiceReply.Error(401, "hello_required");
            }

            if (req.ReqId != null && req.ReqId.Length > MaxReqIdLength)
            {
                return VoiceReply.Error(400, "invalid_request");
            }

            var fade = Math.Max(0, Math.Min(MaxFadeMs, req.FadeMs));

            // Stale cancelled ids are pruned lazily here.
            var now = DateTime.UtcNow;
            foreach (var stale in _cancelled.Where(c => now - c.Value > CancelledFor).Select(c => c.Key).ToList())
            {
                DateTime _;
                _cancelled.TryRemove(stale, out _);
            }

            // Done under the play lock, so this cannot land between a play's re-check and its audio call.
            lock (_playLock)
            {
                if (req.ReqId != null)
                {
                    _cancelled[req.ReqId] = now;
                }

                _audio.StopPrompt(req.ReqId, fade);
            }

            Log.InfoFormat("Voice stop {0} (fade {1} ms)", req.ReqId ?? "(current)", fade);
            return VoiceReply.Ok(new { });
        }

        // Loads each distinct id once and turns missing clips into 409 with the list.
        private VoiceReply Resolve(string deviceId, IList<string> needed, out ClipSet set)
        {
            set = new ClipSet();

            if (needed.Any(id => !VoiceCache.IsClipId(id)))
            {
                return VoiceReply.Error(400, "invalid_request");
            }

            var missing = new List<string>();
            foreach (var id in needed.Distinct())
            {
                if (set.Clips.ContainsKey(id))
                {
                    continue;
                }

                var clip = _cache.Load(deviceId, id);
                if (clip == null)
                {
                    missing.Add(id);
                }
                else
                {
                    set.Clips[id] = clip;
                }
            }

            if (missing.Count > 0)
            {
                Log.InfoFormat("Voice clips missing for {0}: {1}", deviceId, missing.Count);
                return VoiceReply.Error(409, "missing", new { error = "missing", ids = missing });
            }

            return null;
        }

        // The effect's sound files, decoded out of the same ClipSet the play's clips came from.
        private static VoiceFxSounds Sounds(FxRequest fx, ClipSet set, int sampleRate)
        {
            var samples = new Dictionary<string, float[]>();
            foreach (var role in fx.Used())
            {
                var clip = set.Clips[fx.Sounds[role]];
                if (clip.SampleRate != sampleRate)
                {
                    throw new InvalidDataException("effect sound " + role + " is not at the voice's sample rate");
                }

                samples[role] = VoiceDecoder.Decode(clip);
            }

            return new VoiceFxSounds(sampleRate, samples);
        }

        private static float Gain(float gain)
        {
            return Math.Max(0f, Math.Min(MaxGain, gain));
        }

        private static T Parse<T>(string body) where T : class
        {
            if (string.IsNullOrEmpty(body))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(body, JsonHelper.RestSettings);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Voice request {0} unreadable: {1}", typeof(T).Name, e.Message);
                return null;
            }
        }

        // Every clip of a request, keyed by id.
        private sealed class ClipSet
        {
            public readonly Dictionary<string, VoiceClip> Clips = new Dictionary<string, VoiceClip>();
        }

        private sealed class HelloRequest
        {
            public string PcId { get; set; }
            public string Env { get; set; }
        }

        private sealed class HelloPayload
        {
            public string CacheKey { get; set; }
        }

        private sealed class ClipUpload
        {
            public string Id { get; set; }
            public string Blob { get; set; }
        }

        private sealed class PlayRequest
        {
            public string ReqId { get; set; }
            public List<string> Ids { get; set; }
            public float Gain { get; set; } = 1.0f;
            public string ThenId { get; set; }
            public int LeadInMs { get; set; }
            public int ThenPauseMs { get; set; }
            public FxRequest Fx { get; set; }
        }

        private sealed class FxRequest
        {
            public string Id { get; set; }
            public Dictionary<string, int> Values { get; set; }
            public uint? Seed { get; set; }
            public Dictionary<string, string> Sounds { get; set; }

            public bool IsValid()
            {
                return VoiceFxCatalog.Find(Id) != null && Seed.HasValue && Sounds != null &&
                    Used().All(s =>
                    {
                        string clipId;
                        return Sounds.TryGetValue(s, out clipId) && VoiceCache.IsClipId(clipId);
                    });
            }

            public string[] Used()
            {
                return VoiceFxRenderer.SoundsUsed(Id, Values);
            }
        }

        private sealed class EffectRequest
        {
            public string Id { get; set; }
            public float Gain { get; set; } = 1.0f;
        }

        private sealed class ClipsRequest
        {
            public List<ClipUpload> Clips { get; set; }
        }

        private sealed class StopRequest
        {
            public string ReqId { get; set; }
            public int FadeMs { get; set; }
        }
    }
}
