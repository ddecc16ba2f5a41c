/*
 * Answers a pairing request by opening the app's sealed envelope with the shared key and checking
 * it repeats the plain nonceA. It then draws nonceB, derives two 32-byte direction keys by HKDF
 * over both nonces, and seals the candidates, relay URL and nonceB back. Any failure, including a
 * null key, returns the default answer with Ok false, no keys and an empty EnvR.
 */
using System;
using System.Collections.Generic;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    // Die Pairing-Antwort der PC-App.
    public sealed class HandshakeAnswer
    {
        public bool Ok;
        public string DeviceName;
        public bool Warmup;
        public byte[] KeyAppToPc;
        public byte[] KeyPcToApp;
        public string EnvR = "";
    }

    public static class HandshakeResponder
    {
        private const int NonceBytes = 16;

        /// Beantwortet eine Pairing-Anfrage.
        public static HandshakeAnswer Answer(
            byte[] key, IReadOnlyList<string> candidates, string relayUrl, string nonceA, string env)
        {
            var answer = new HandshakeAnswer();
            if (key == null) return answer;

            byte[] nonceABytes;
            JObject innerA;
            try
            {
                nonceABytes = Crypto.FromBase64Url(nonceA);
                innerA = JObject.Parse(Crypto.OpenEnvelope(key, env));
            }
            catch (Exception)
            {
                return answer; // Entschlüsselung/Parsing fehlgeschlagen
            }

            // The clear nonce must decode to 16 bytes and equal the one inside the sealed payload,
            // binding the outer request to its encrypted content.
            if (nonceABytes.Length != NonceBytes || (string)innerA["nonceA"] != nonceA)
                return answer; // Vermittler-Tausch erkannt

            var nonceBBytes = Crypto.RandomBytes(NonceBytes);
            var salt = Crypto.Concat(nonceABytes, nonceBBytes);
            // The salt is nonceA followed by nonceB, 32 bytes. Of the 128 bytes requested, only
            // the first 64 are copied out: bytes 0–31 become the app-to-PC key and bytes 32–63 the
            // PC-to-app key.
            var okm = Crypto.Hkdf(key, salt, Crypto.RelayInfo, 128);

            answer = new HandshakeAnswer
            {
                Ok = true,
                DeviceName = (string)innerA["deviceName"],
                Warmup = (bool?)innerA["warmup"] ?? false,
                KeyAppToPc = new byte[32],
                KeyPcToApp = new byte[32],
                EnvR = Crypto.SealEnvelope(key, JsonConvert.SerializeObject(new
                {
                    candidates,
                    relayUrl,
                    nonceB = Crypto.Base64Url(nonceBBytes)
                }))
            };
            Buffer.BlockCopy(okm, 0, answer.KeyAppToPc, 0, 32);
            Buffer.BlockCopy(okm, 32, answer.KeyPcToApp, 0, 32);
            return answer;
        }
    }
}
