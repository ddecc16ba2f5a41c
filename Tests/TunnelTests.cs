/*
 * Checks the relay tunnel pieces: the handshake answer and the key pair derived from it, ordered
 * one-way frame encryption, and removal holds that end after their time.
 */
using System;
using System.IO;
using System.Linq;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Gallaren.Ets.Telemetry.Server.Properties;
using Gallaren.Ets.Telemetry.Server.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NUnit.Framework;

namespace Tests
{
    public class TunnelTests
    {
        [Test]
        public void HandshakeAnswerGivesBothEndsTheSameDirectionKeysAndRefusesASwappedNonce()
        {
            var key = Crypto.RandomBytes(32);
            var nonceA = Crypto.Base64Url(Crypto.RandomBytes(16));
            // The phone side seals its nonce and name with the shared key, as the responder
            // expects.
            var env = Crypto.SealEnvelope(key, JsonConvert.SerializeObject(new { nonceA, deviceName = "Pixel" }));

            var answer = HandshakeResponder.Answer(key, new[] { "10.0.0.2" }, "http://relay", nonceA, env);

            Assert.That(answer.Ok && answer.DeviceName == "Pixel");
            var reply = JObject.Parse(Crypto.OpenEnvelope(key, answer.EnvR));
            Assert.That((string)reply["relayUrl"], Is.EqualTo("http://relay"));
            // Rebuilds the keys on the phone side: 128 bytes of HKDF from the key, nonceA followed
            // by the reply's nonceB, and RelayInfo. Bytes 0–31 are app→PC and bytes 32–63 are
            // PC→app.
            var okm = Crypto.Hkdf(key, Crypto.Concat(Crypto.FromBase64Url(nonceA), Crypto.FromBase64Url((string)reply["nonceB"])), Crypto.RelayInfo, 128);
            Assert.That(answer.KeyAppToPc, Is.EqualTo(okm.Take(32).ToArray()));
            Assert.That(answer.KeyPcToApp, Is.EqualTo(okm.Skip(32).Take(32).ToArray()));

            // Refused cases: a nonce other than the sealed one, a null key and a different key.
            Assert.That(HandshakeResponder.Answer(key, new string[0], "", Crypto.Base64Url(Crypto.RandomBytes(16)), env).Ok, Is.False);
            Assert.That(HandshakeResponder.Answer(null, new string[0], "", nonceA, env).Ok, Is.False);
            Assert.That(HandshakeResponder.Answer(Crypto.RandomBytes(32), new string[0], "", nonceA, env).Ok, Is.False);
        }

        [Test]
        public void TunnelFramesRoundTripInOrderAndAReplayOrTheOtherDirectionIsRefused()
        {
            var key = Crypto.RandomBytes(32);
            var encoder = new TunnelEncoder(key, TunnelEncoder.AppToPc);
            var decoder = new TunnelDecoder(key, TunnelEncoder.AppToPc);
            // Three data frames with stream ids 1 to 3; the count passed is the string length,
            // which equals the byte count for this ASCII text.
            var frames = new[] { "GET /telemetry HTTP/1.1", "GET /telemetry HTTP/1.1", "" }
                .Select((text, i) => TunnelFrame.Build((ushort)(i + 1), TunnelFrame.Data, System.Text.Encoding.UTF8.GetBytes(text), 0, text.Length)).ToArray();
            var wires = frames.Select(encoder.Encode).ToArray();

            Assert.That(wires.Select(decoder.Decode), Is.EqualTo(frames));
            // A fresh encoding of frame 1 after the three wires is accepted and keeps its stream
            // id.
            Assert.That(TunnelFrame.StreamId(decoder.Decode(encoder.Encode(frames[0]))), Is.EqualTo(1));
            // Decoding the third wire again, after it was already consumed, throws
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => decoder.Decode(wires[2]));
            // A decoder for the other direction cannot open app→PC wires.
            Assert.That(() => new TunnelDecoder(key, TunnelEncoder.PcToApp).Decode(wires[0]), Throws.Exception);
        }

        [Test]
        public void RemovedDeviceIsRefusedOnlyUntilItsHoldEnds()
        {
            var store = new LinkedDeviceStore(Settings.Default);
            // Entries are added straight to the shared settings list; only the one whose Until is
            // still ahead counts as removed.
            Settings.Default.RemovedDevices.Add(new RemovedDevice { DeviceId = "held", Until = DateTime.UtcNow.AddMinutes(5) });
            Settings.Default.RemovedDevices.Add(new RemovedDevice { DeviceId = "over", Until = DateTime.UtcNow.AddSeconds(-1) });

            Assert.That(store.IsRemoved("held"));
            Assert.That(store.IsRemoved("over"), Is.False);
        }
    }
}
