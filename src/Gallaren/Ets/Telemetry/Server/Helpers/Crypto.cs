// Cloud relay crypto: the wire format, constants and key hierarchy shared by
// the PC and the phone.
//
// SHA-256 and HMAC-SHA256 via the BCL; HKDF-SHA256 via BouncyCastle's
// HkdfBytesGenerator (RFC 5869); AES-256-GCM via BouncyCastle's
// GcmBlockCipher over AesEngine.

using System;
using System.Security.Cryptography;
using System.Text;

namespace Gallaren.Ets.Telemetry.Server.Helpers
{
    public static class Crypto
    {
        // HKDF domain-separation labels. The same bytes are baked into the
        // app. Naming them here keeps a typo from silently deriving a
        // different key.
        public const string PairInfo = "tsgps-pair-v1";
        public const string RelayInfo = "tsgps-relay-v1";
        public const string VoiceInfo = "tsgps-voice-v1";

        /// <summary>
        /// 12 bytes is GCM's standard nonce length; TunnelNonce fills exactly this many.
        /// </summary>
        private const int NonceBytes = 12;
        /// <summary>
        /// A 128-bit tag adds 16 bytes to each ciphertext, the 16 that every minimum-length check
        /// against sealed data allows for.
        /// </summary>
        private const int TagBits = 128;

        public static byte[] RandomBytes(int count)
        {
            byte[] b = new byte[count];
            // Bytes come from the system's cryptographic generator, not System.Random.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(b);
            return b;
        }

        /// <summary>
        /// 16 random bytes give 32 lowercase hex characters, the shape that IsHexId(id, 32) and
        /// VoiceCache.IsClipId accept.
        /// </summary>
        public static string RandomHexId() => ToHex(RandomBytes(16));

        public static string ToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] FromHex(string hex)
        {
            // An odd-length string drops its last character; a non-hex pair throws FormatException
            // from Convert.ToByte.
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        // A lowercase hex identifier of exactly `length` characters. The PC
        // validates every id it is about to use as a path segment so a
        // crafted value can never become a directory-traversal.
        public static bool IsHexId(string value, int length)
        {
            if (value == null || value.Length != length)
                return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
                    return false;
            return true;
        }

        // Base64url (RFC 4648 §5), unpadded.
        public static string Base64Url(byte[] bytes)
        {
            // Example: a single byte encodes as four base64 characters ending in ==, which shrinks
            // to two.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] FromBase64Url(string text)
        {
            string s = text.Replace('-', '+').Replace('_', '/');
            // Restores padding from the length: remainder 2 needs two =, remainder 3 needs one,
            // and remainder 1 is left for FromBase64String to reject.
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        public static byte[] Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(data);
        }

        public static byte[] HmacSha256(byte[] key, byte[] data)
        {
            using (var h = new HMACSHA256(key))
                return h.ComputeHash(data);
        }

        // HKDF-SHA256 (RFC 5869): extract-then-expand. BouncyCastle's
        // HkdfBytesGenerator is that construction verbatim.
        public static byte[] Hkdf(byte[] ikm, byte[] salt, string info, int length)
        {
            // The label is encoded as UTF-8 before use.
            return Hkdf(ikm, salt, Encoding.UTF8.GetBytes(info), length);
        }

        public static byte[] Hkdf(byte[] ikm, byte[] salt, byte[] info, int length)
        {
            // RFC 5869 §2.2: an EMPTY salt means HashLen zero bytes.
            var generator = new Org.BouncyCastle.Crypto.Generators.HkdfBytesGenerator(
                new Org.BouncyCastle.Crypto.Digests.Sha256Digest());
            // Key material, salt and info go in together; GenerateBytes then fills length bytes,
            // e.g. 32 for a 256-bit key.
            generator.Init(new Org.BouncyCastle.Crypto.Parameters.HkdfParameters(ikm, salt, info));
            var output = new byte[length];
            generator.GenerateBytes(output, 0, length);
            return output;
        }

        // The voice.hello proof key for a device, derived one-way from the
        // device key.
        public static byte[] VoiceHelloKey(byte[] deviceKey)
        {
            // Uses a fixed empty salt and the voice label, so the same device key always yields
            // the same 32-byte key, and a different one from keys derived under PairInfo or
            // RelayInfo.
            return Hkdf(deviceKey, new byte[0], VoiceInfo, 32);
        }

        // Constant-time comparison, so a guess leaks nothing about how close
        // it was.
        public static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            // Unequal lengths return at once, so timing reveals only the length; equal-length
            // inputs are scanned in full.
            if (a.Length != b.Length)
                return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }

        public static byte[] Concat(byte[] a, byte[] b)
        {
            var result = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, result, 0, a.Length);
            Buffer.BlockCopy(b, 0, result, a.Length, b.Length);
            return result;
        }

        // ===================== phone <-> server envelopes =====================
        // An envelope is `base64url( nonce(12) || ciphertext || tag )`, sealed
        // with AES-256-GCM. The AEAD is what keeps the conversation secret and
        // tamper-evident; the server relays the opaque string untouched.

        public static byte[] GcmEncrypt(byte[] key, byte[] nonce, byte[] plaintext)
        {
            var gcm = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
            gcm.Init(true, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), TagBits, nonce));
            // Output is the plaintext length plus the 16-byte tag, which DoFinal appends after the
            // ciphertext.
            byte[] output = new byte[gcm.GetOutputSize(plaintext.Length)];
            int n = gcm.ProcessBytes(plaintext, 0, plaintext.Length, output, 0);
            gcm.DoFinal(output, n);
            return output;
        }

        public static byte[] GcmDecrypt(byte[] key, byte[] nonce, byte[] ciphertextAndTag)
        {
            var gcm = new Org.BouncyCastle.Crypto.Modes.GcmBlockCipher(new Org.BouncyCastle.Crypto.Engines.AesEngine());
            gcm.Init(false, new Org.BouncyCastle.Crypto.Parameters.AeadParameters(
                new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), TagBits, nonce));
            byte[] output = new byte[gcm.GetOutputSize(ciphertextAndTag.Length)];
            int n = gcm.ProcessBytes(ciphertextAndTag, 0, ciphertextAndTag.Length, output, 0);
            // DoFinal checks the tag and throws InvalidCipherTextException on any mismatch, so no
            // plaintext comes back from a tampered or wrong-key input; output is the input less 16
            // bytes.
            gcm.DoFinal(output, n);
            return output;
        }

        public static string SealEnvelope(byte[] key, string json)
        {
            // A fresh random nonce per envelope, carried in its first 12 bytes.
            byte[] nonce = RandomBytes(NonceBytes);
            byte[] sealed16 = GcmEncrypt(key, nonce, Encoding.UTF8.GetBytes(json));
            return Base64Url(Concat(nonce, sealed16));
        }

        public static string OpenEnvelope(byte[] key, string envelope)
        {
            byte[] blob = FromBase64Url(envelope);
            // 28 bytes is the nonce plus the tag, the size of an empty message; anything shorter
            // is refused before decryption.
            if (blob.Length < NonceBytes + 16)
                throw new ArgumentException("envelope too short");
            var nonce = new byte[NonceBytes];
            var ciphertextAndTag = new byte[blob.Length - NonceBytes];
            Buffer.BlockCopy(blob, 0, nonce, 0, NonceBytes);
            Buffer.BlockCopy(blob, NonceBytes, ciphertextAndTag, 0, ciphertextAndTag.Length);
            byte[] plain = GcmDecrypt(key, nonce, ciphertextAndTag);
            return Encoding.UTF8.GetString(plain);
        }

        // The 12-byte per-message nonce for the cloud tunnel:
        // direction 4 bytes || message counter 8 bytes, all big-endian,
        // counter = position in that direction's message stream.
        public static byte[] TunnelNonce(uint directionId, ulong counter)
        {
            var nonce = new byte[NonceBytes];
            // Example: direction 2 and counter 5 give 00 00 00 02 followed by 00 00 00 00 00 00 00
            // 05.
            nonce[0] = (byte)(directionId >> 24);
            nonce[1] = (byte)(directionId >> 16);
            nonce[2] = (byte)(directionId >> 8);
            nonce[3] = (byte)directionId;
            // The counter fills the last eight bytes most significant first, the same order
            // TunnelEncoder uses for its frame prefix.
            for (int i = 0; i < 8; i++)
                nonce[4 + i] = (byte)(counter >> (56 - 8 * i));
            return nonce;
        }
    }
}
