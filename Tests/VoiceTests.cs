/*
 * Tests VoiceEndpoints, VoiceCache and VoiceFxRenderer against a RecordingAudio fake that logs
 * what would reach the sound device. Create gives each test a fresh LinkedDeviceStore, a cache
 * under a new temp folder and a random 32-byte cache key. A typical test links a device and sends
 * a Hello, sealed with a key derived from the device's link key, that carries the cache key. It
 * then uploads clips sealed with that cache key, plays, stops or fires effects, and checks the
 * status codes and the recorded device calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenraLix.VoiceFx;
using Gallaren.Ets.Telemetry.Server.Controllers;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Properties;
using Gallaren.Ets.Telemetry.Server.Services;
using Newtonsoft.Json;
using NUnit.Framework;

namespace Tests
{
    public class VoiceTests
    {
        /// <summary>
        /// Sample rate for every clip and render here; at 16000, a 4000-sample clip is a quarter
        /// second.
        /// </summary>
        const int Rate = 16000;

        // What the endpoints hand the sound device.
        sealed class RecordingAudio : IVoiceAudio
        {
            /// <summary>
            /// One entry per device call in arrival order, so tests can compare the whole sequence;
            /// for example "play r1", or "effect 4000" where the number is the effect's sample
            /// count.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            /// <summary>
            /// Samples from the latest PlayPrompt; the play test checks their length.
            /// </summary>
            public short[] Prompt;
            public void PlayPrompt(string reqId, short[] pcm, int sampleRate) { Calls.Add("play " + reqId); Prompt = pcm; }
            public void StopPrompt(string reqId, int fadeMs) => Calls.Add("stop " + reqId + " " + fadeMs);
            public void PlayEffect(short[] pcm, int sampleRate) => Calls.Add("effect " + pcm.Length);
        }

        LinkedDeviceStore _devices;
        RecordingAudio _audio;
        VoiceEndpoints _voice;
        byte[] _cacheKey;
        string _root;

        [SetUp]
        public void Create()
        {
            _devices = new LinkedDeviceStore(Settings.Default);
            _audio = new RecordingAudio();
            // A new GUID-named folder per test keeps one test's cached files away from another's.
            _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            _voice = new VoiceEndpoints(_devices, new VoiceCache(_root), _audio);
            // Hello delivers this key and Upload seals clips with it, so both helpers must read
            // the same field.
            _cacheKey = Crypto.RandomBytes(32);
        }

        /// <summary>
        /// When GetKey returns null, a new 32-byte array is used so that a body can still be built
        /// for a device that was never linked.
        /// </summary>
        string Hello(string device, string pcId)
        {
            var env = Crypto.SealEnvelope(Crypto.VoiceHelloKey(_devices.GetKey(device) ?? new byte[32]),
                JsonConvert.SerializeObject(new { cacheKey = Crypto.Base64Url(_cacheKey) }));
            return JsonConvert.SerializeObject(new { pc_id = pcId, env });
        }

        /// <summary>
        /// Pcm16 payload of a sine wave at the given level, two bytes per sample, so 4000 samples
        /// make an 8000-byte payload; level 0.5 peaks near 16383.
        /// </summary>
        static VoiceClip Clip(int samples, float level) => new VoiceClip
        {
            Id = Crypto.RandomHexId(), Codec = VoiceCodec.Pcm16, SampleRate = Rate, ValidSamples = samples,
            Payload = Enumerable.Range(0, samples).SelectMany(i => BitConverter.GetBytes((short)(level * 32767 * Math.Sin(i / 9.0)))).ToArray(),
        };

        /// <summary>
        /// Each clip is sealed whole under _cacheKey and sent base64url-encoded beside its id.
        /// </summary>
        string Upload(params VoiceClip[] clips) => JsonConvert.SerializeObject(new
        {
            clips = clips.Select(c => new { id = c.Id, blob = Crypto.Base64Url(VoiceClip.Seal(_cacheKey, c)) }),
        });

        [Test]
        public void HelloThenClipsThenPlayWithAnEffectReachesTheSoundDevice()
        {
            _devices.Link("phone-voice", "Voice", "direct");
            var a = Clip(4000, 0.5f);
            var b = Clip(2000, 0.25f);
            // Names both clips in order and asks for the "robot" effect with seed 7 and an empty
            // sounds object.
            string play = JsonConvert.SerializeObject(new { req_id = "r1", ids = new[] { a.Id, b.Id }, fx = new { id = "robot", seed = 7, sounds = new { } } });

            // The order matters. Before Hello, Play is expected to give 401. A hello naming
            // another pc_id, or coming from an unlinked device, gives 403, and malformed JSON
            // gives 400. The correct hello gives 200. Play before Clips gives 409.
            Assert.That(_voice.Play("phone-voice", play).Status, Is.EqualTo(401));
            Assert.That(_voice.Hello("phone-voice", Hello("phone-voice", "another-pc")).Status, Is.EqualTo(403));
            Assert.That(_voice.Hello("phone-nobody", Hello("phone-nobody", _devices.PcId)).Status, Is.EqualTo(403));
            Assert.That(_voice.Hello("phone-voice", "{").Status, Is.EqualTo(400));
            Assert.That(_voice.Hello("phone-voice", Hello("phone-voice", _devices.PcId)).Status, Is.EqualTo(200));
            Assert.That(_voice.Play("phone-voice", play).Status, Is.EqualTo(409));
            Assert.That(_voice.Clips("phone-voice", Upload(a, b)).Status, Is.EqualTo(200));

            var reply = _voice.Play("phone-voice", play);

            Assert.That(reply.Status, Is.EqualTo(200));
            Assert.That(_audio.Calls, Is.EqualTo(new[] { "play r1" }));
            // 4000 + 2000 = 6000 voice samples, plus what AddedSamples reports for "robot" with
            // null values and no sounds.
            Assert.That(_audio.Prompt.Length, Is.EqualTo(6000 + VoiceFxRenderer.AddedSamples("robot", null, Rate, new VoiceFxSounds(Rate, new Dictionary<string, float[]>()), out _)));
            Assert.That(_voice.Effect("phone-voice", JsonConvert.SerializeObject(new { id = a.Id })).Status, Is.EqualTo(200));
            // The effect plays clip a on its own through PlayEffect, so the call records its 4000
            // samples.
            Assert.That(_audio.Calls.Last(), Is.EqualTo("effect 4000"));
        }

        [Test]
        public void StopThatArrivesFirstCancelsThePlay()
        {
            _devices.Link("phone-stop", "Stop", "direct");
            var a = Clip(1000, 0.5f);
            _voice.Hello("phone-stop", Hello("phone-stop", _devices.PcId));
            _voice.Clips("phone-stop", Upload(a));

            // The Stop for r2 comes before its Play; the requested 90000 ms fade is expected to be
            // recorded as 2000.
            Assert.That(_voice.Stop("phone-stop", "{\"req_id\":\"r2\",\"fade_ms\":90000}").Status, Is.EqualTo(200));
            var reply = _voice.Play("phone-stop", JsonConvert.SerializeObject(new { req_id = "r2", ids = new[] { a.Id } }));

            // The later Play for r2 is expected to give 410 and never reach PlayPrompt, so only
            // the stop call is recorded.
            Assert.That(reply.Status, Is.EqualTo(410));
            Assert.That(_audio.Calls, Is.EqualTo(new[] { "stop r2 2000" }));
        }

        [Test]
        public void RadioRenderPutsItsSoundsAroundTheVoiceAtThePlannedLength()
        {
            // These values turn on the radio effect's in and out parts. SoundsUsed lists the named
            // sounds they need, and each one is then given as 800 samples of 0.3.
            var values = new Dictionary<string, int> { ["in"] = 1, ["out"] = 1 };
            var used = VoiceFxRenderer.SoundsUsed("radio", values);
            var sounds = new VoiceFxSounds(Rate, used.ToDictionary(s => s, s => Enumerable.Repeat(0.3f, 800).ToArray()));
            var voice = Enumerable.Range(0, 8000).Select(i => (float)Math.Sin(i / 7.0) * 0.4f).ToArray();

            var result = VoiceFxRenderer.Render(voice, Rate, "radio", values, 3, sounds);

            int added = VoiceFxRenderer.AddedSamples("radio", values, Rate, sounds, out int preRoll);
            Assert.That(used, Does.Contain("radio_in_walkie").And.Contain("static_bed"));
            // The output length must equal the voice length plus AddedSamples for the same inputs.
            // The pre-roll must match and be longer than one 800-sample sound, and no sample may
            // pass full scale.
            Assert.That(result.Samples.Length, Is.EqualTo(voice.Length + added));
            Assert.That(result.PreRollSamples, Is.EqualTo(preRoll).And.GreaterThan(800));
            Assert.That(result.Samples.Max(Math.Abs), Is.LessThanOrEqualTo(1f));
        }

        [Test]
        public void CacheKeepsEachDeviceUnderItsByteLimitAndForgetsARevokedDevice()
        {
            // This cache allows 5000 bytes per device; each clip carries a 2000-byte payload
            // before sealing, so the three clips are not expected to fit together.
            var cache = new VoiceCache(_root, 5000);
            cache.Hello("phone-cache", _cacheKey);
            var clips = new[] { Clip(1000, 0.1f), Clip(1000, 0.1f), Clip(1000, 0.1f) };
            foreach (var clip in clips)
            {
                cache.Store("phone-cache", clip.Id, VoiceClip.Seal(_cacheKey, clip));
                // The pause gives each store a distinct time, so the first clip is clearly the
                // oldest.
                System.Threading.Thread.Sleep(20);
            }

            // Hello returns the ids still cached; only the last two are expected.
            Assert.That(cache.Hello("phone-cache", _cacheKey), Is.EquivalentTo(clips.Skip(1).Select(c => c.Id)));

            // Forget is expected to drop the key and delete the device's folder under _root.
            cache.Forget("phone-cache");
            Assert.That(cache.HasKey("phone-cache"), Is.False);
            Assert.That(Directory.Exists(Path.Combine(_root, "phone-cache")), Is.False);
        }
    }
}
