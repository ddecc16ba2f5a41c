// The PC's view of a voice clip blob. The codec byte, sample rate and sample
// counts live INSIDE the blob, so this decodes exactly what the app encoded.

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Gallaren.Ets.Telemetry.Server.Helpers;
using NLayer;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    public sealed class VoiceClip
    {
        private const byte Version = 1;
        private const int NonceBytes = 12;
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TSGC");

        public string Id { get; set; }
        public VoiceCodec Codec { get; set; }
        public int SampleRate { get; set; }
        public int SkipSamples { get; set; }
        public int ValidSamples { get; set; }
        public byte[] Payload { get; set; }

        /// <summary>
        /// Splits nonce(12) from ciphertext-and-tag, decrypts, then parses the inner record:
        /// magic(4), version(1), codec(1), three little-endian uint32s for sample rate, skip and
        /// valid counts, a one-byte id length, the id, and the remaining bytes as payload. A GCM
        /// failure, wrong magic or version, unknown codec, truncated header, count above
        /// int.MaxValue or missing audio all throw.
        /// </summary>
        public static VoiceClip Open(byte[] key, byte[] blob)
        {
            if (blob.Length < NonceBytes + 16)
                throw new InvalidDataException("clip blob too short");
            var nonce = new byte[NonceBytes];
            var sealed16 = new byte[blob.Length - NonceBytes];
            Buffer.BlockCopy(blob, 0, nonce, 0, NonceBytes);
            Buffer.BlockCopy(blob, NonceBytes, sealed16, 0, sealed16.Length);
            byte[] inner = Crypto.GcmDecrypt(key, nonce, sealed16);
            using (var r = new BinaryReader(new MemoryStream(inner, writable: false), Encoding.ASCII))
            {
                // ReadBytes returns fewer bytes on a short record, and the length check in
                // ConstantTimeEquals turns that into a mismatch.
                if (!Crypto.ConstantTimeEquals(r.ReadBytes(Magic.Length), Magic) || r.ReadByte() != Version)
                    throw new InvalidDataException("not a voice clip");
                var codec = (VoiceCodec)r.ReadByte();
                if (codec != VoiceCodec.Mp3 && codec != VoiceCodec.Pcm16)
                    throw new InvalidDataException("unknown voice codec " + (byte)codec);
                var clip = new VoiceClip
                {
                    Codec = codec,
                    SampleRate = checked((int)r.ReadUInt32()),
                    SkipSamples = checked((int)r.ReadUInt32()),
                    ValidSamples = checked((int)r.ReadUInt32())
                };
                clip.Id = Encoding.ASCII.GetString(r.ReadBytes(r.ReadByte()));
                clip.Payload = r.ReadBytes(inner.Length - (int)r.BaseStream.Position);
                // SkipSamples may be zero; the rate and valid count may not.
                if (clip.SampleRate <= 0 || clip.ValidSamples <= 0)
                    throw new InvalidDataException("voice clip has no audio");
                // A PCM16 clip must carry at least its declared samples.
                if (codec == VoiceCodec.Pcm16 && clip.Payload.Length < 2L * clip.ValidSamples)
                    throw new InvalidDataException("voice clip is shorter than its sample count");
                return clip;
            }
        }

        /// <summary>
        /// Writes the same layout Open reads, under a fresh random nonce per call, so sealing one
        /// clip twice gives different blobs.
        /// </summary>
        public static byte[] Seal(byte[] key, VoiceClip clip)
        {
            var id = Encoding.ASCII.GetBytes(clip.Id);
            var inner = new MemoryStream();
            using (var w = new BinaryWriter(inner, Encoding.ASCII, leaveOpen: true))
            {
                w.Write(Magic);
                w.Write(Version);
                w.Write((byte)clip.Codec);
                w.Write((uint)clip.SampleRate);
                w.Write((uint)clip.SkipSamples);
                w.Write((uint)clip.ValidSamples);
                w.Write((byte)id.Length);
                w.Write(id);
                w.Write(clip.Payload);
            }
            byte[] nonce = Crypto.RandomBytes(NonceBytes);
            return Crypto.Concat(nonce, Crypto.GcmEncrypt(key, nonce, inner.ToArray()));
        }
    }

    public enum VoiceCodec : byte
    {
        Mp3 = 1,
        Pcm16 = 2,
    }

    // Decodes voice clips into float samples and joins the clips of one prompt.
    public static class VoiceDecoder
    {
        /// <summary>
        /// Every MP3 decode in the process goes through this one lock, so NLayer decoding is
        /// serialized.
        /// </summary>
        private static readonly object NLayerLock = new object();

        // Decodes one clip's audible body into `dest` at `offset`. MP3 skips
        // `SkipSamples` leading samples first; PCM16 is copied as is.
        public static void DecodeInto(VoiceClip clip, float[] dest, int offset)
        {
            if (clip.Codec == VoiceCodec.Pcm16)
            {
                // Reads little-endian 16-bit samples; dividing by 32767 puts -32768 slightly below
                // -1, which the Max clamps. SkipSamples is not applied to PCM16.
                for (int i = 0; i < clip.ValidSamples; i++)
                    dest[offset + i] = Math.Max(-1f,
                        (short)(clip.Payload[2 * i] | (clip.Payload[2 * i + 1] << 8)) / 32767f);
                return;
            }
            lock (NLayerLock)
            using (var mpeg = new MpegFile(new MemoryStream(clip.Payload, writable: false)))
            {
                // Leading samples are decoded into a scratch array and discarded, then exactly
                // ValidSamples land in dest; a stream that ends early throws from ReadExactly.
                ReadExactly(mpeg, new float[clip.SkipSamples], 0, clip.SkipSamples);
                ReadExactly(mpeg, dest, offset, clip.ValidSamples);
            }
        }

        public static float[] Decode(VoiceClip clip)
        {
            var samples = new float[clip.ValidSamples];
            DecodeInto(clip, samples, 0);
            return samples;
        }

        // `clips`: the clips of one prompt, in order; clips[0] sets the output
        // rate and every clip must share it. `then`: an optional clip appended
        // after the others, following a pause of `thenPauseMs`.
        public static float[] Join(IList<VoiceClip> clips, VoiceClip then, int thenPauseMs, out int sampleRate)
        {
            // clips must hold at least one entry; its rate applies to all, and the checks below
            // throw on any mismatch before anything is decoded.
            sampleRate = clips[0].SampleRate;
            int total = 0;
            foreach (VoiceClip clip in clips)
            {
                if (clip.SampleRate != sampleRate)
                    throw new InvalidDataException("clips of one prompt differ in sample rate");
                total += clip.ValidSamples;
            }
            if (then != null && then.SampleRate != sampleRate)
                throw new InvalidDataException("clips of one prompt differ in sample rate");
            // Example at 22,050 Hz: clips of 11,025 and 5,512 samples and a 250 ms pause give a
            // pause of 5,512 samples and bodyOffset 22,049, and an 8,000-sample then clip makes
            // the array 30,049 long. The gap stays silent because a new float array is all zeros.
            int bodyOffset = total + MsToSamples(thenPauseMs, sampleRate);
            var samples = new float[then == null ? total : bodyOffset + then.ValidSamples];
            int next = 0;
            foreach (VoiceClip clip in clips)
            {
                DecodeInto(clip, samples, next);
                next += clip.ValidSamples;
            }
            if (then != null)
                DecodeInto(then, samples, bodyOffset);
            return samples;
        }

        // Prepends a silent lead-in and scales by `gain`.
        public static short[] ToPcm16(float[] samples, int leadInMs, int sampleRate, float gain)
        {
            // A 100 ms lead at 22,050 Hz is 2,205 zero samples ahead of the scaled clip.
            int lead = MsToSamples(leadInMs, sampleRate);
            var pcm = new short[lead + samples.Length];
            for (int i = 0; i < samples.Length; i++)
                pcm[lead + i] = ToPcm16(samples[i] * gain);
            return pcm;
        }

        public static short ToPcm16(float sample) =>
            (short)Math.Round(Math.Max(-1f, Math.Min(1f, sample)) * 32767f);

        /// <summary>
        /// Negative durations count as zero; the long product keeps ms * sampleRate from
        /// overflowing int.
        /// </summary>
        private static int MsToSamples(int ms, int sampleRate) => (int)((long)Math.Max(0, ms) * sampleRate / 1000);

        private static void ReadExactly(MpegFile mpeg, float[] buffer, int offset, int count)
        {
            int done = 0;
            // NLayer may return fewer samples than asked, so this loops until count is met and
            // throws if the stream runs out.
            while (done < count)
            {
                int read = mpeg.ReadSamples(buffer, offset + done, count - done);
                if (read == 0)
                    throw new InvalidDataException("MP3 frames ended " + (count - done) + " samples short");
                done += read;
            }
        }
    }
}
