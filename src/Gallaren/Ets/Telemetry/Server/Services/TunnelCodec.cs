/*
 * Frames tunnel messages. TunnelEncoder raw-deflates each message on one deflate stream that lasts
 * as long as the encoder, seals the result with AES-GCM under a nonce built from its direction id
 * and counter, and puts that counter in front. TunnelDecoder reverses this: it refuses counters
 * not above the last accepted one, checks the tag, then inflates on its own long-lived inflater.
 * An encoder and decoder only work together when built with the same key and direction, and the
 * decoder must see frames in the encoder's order for the shared compression history to decode.
 */
using System;
using System.IO;
using Gallaren.Ets.Telemetry.Server.Helpers;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    // Compress-then-encrypt. Each direction of the tunnel keeps one raw-deflate
    // stream across all of its messages, so consecutive messages share their
    // back-references. The deflated bytes are sealed with AES-256-GCM under a
    // per-direction counter nonce.

    public sealed class TunnelEncoder
    {
        /// <summary>
        /// Distinct ids keep the two directions' nonces apart, so with one key shared, counter 0
        /// from the app and counter 0 from the PC still give different nonces.
        /// </summary>
        public const uint AppToPc = 1; // direction id, nonce bytes 0..3
        public const uint PcToApp = 2;

        private readonly byte[] _key;
        private readonly uint _direction;
        private ulong _counter;
        /// <summary>
        /// The true flag makes it emit raw deflate with no zlib header, matching the decoder's
        /// noHeader inflater.
        /// </summary>
        private readonly Deflater _deflater = new Deflater(Deflater.DEFAULT_COMPRESSION, true);
        private readonly byte[] _buffer = new byte[16384];
        private readonly object _lock = new object();

        public TunnelEncoder(byte[] key, uint direction)
        {
            _key = key;
            _direction = direction;
        }

        // Compress `frame`, encrypt, and return
        // counter(8) || ciphertext || tag(16).
        public byte[] Encode(byte[] frame)
        {
            // One lock covers deflating, sealing and the counter step, so concurrent callers
            // cannot interleave deflate output or reuse a counter.
            lock (_lock)
            {
                byte[] deflated = Deflate(frame);
                byte[] nonce = Crypto.TunnelNonce(_direction, _counter);
                byte[] sealed16 = Crypto.GcmEncrypt(_key, nonce, deflated);
                byte[] wire = new byte[8 + sealed16.Length];
                for (int i = 0; i < 8; i++)
                    wire[i] = (byte)(_counter >> (56 - 8 * i));
                Buffer.BlockCopy(sealed16, 0, wire, 8, sealed16.Length);
                _counter++;
                return wire;
            }
        }

        private byte[] Deflate(byte[] input)
        {
            _deflater.SetInput(input);
            // Flush forces out everything buffered so far without ending the stream, so this
            // message is complete on the wire while later messages can still refer back into it.
            _deflater.Flush();
            using (var output = new MemoryStream())
            {
                int read;
                while ((read = _deflater.Deflate(_buffer)) > 0)
                    output.Write(_buffer, 0, read);
                return output.ToArray();
            }
        }
    }

    public sealed class TunnelDecoder
    {
        private readonly byte[] _key;
        private readonly uint _direction;
        private readonly Inflater _inflater = new Inflater(noHeader: true);
        private readonly byte[] _buffer = new byte[16384];
        private readonly object _lock = new object();
        private long _lastCounter = -1;

        public TunnelDecoder(byte[] key, uint direction)
        {
            _key = key;
            _direction = direction;
        }

        // Authenticate first, then inflate. A counter that does not strictly
        // increase is a replay; a tag failure is a forgery.
        public byte[] Decode(byte[] wire)
        {
            if (wire.Length < 8 + 16)
                throw new InvalidDataException("tunnel frame too short");
            ulong counter = 0;
            for (int i = 0; i < 8; i++)
                counter = (counter << 8) | wire[i];

            lock (_lock)
            {
                // Counters need only increase, so gaps pass; a value at or below the last accepted
                // one is refused before any decryption.
                if ((long)counter <= _lastCounter)
                    throw new InvalidDataException("tunnel counter replayed");
                var sealed16 = new byte[wire.Length - 8];
                Buffer.BlockCopy(wire, 8, sealed16, 0, sealed16.Length);
                byte[] nonce = Crypto.TunnelNonce(_direction, counter);
                byte[] deflated = Crypto.GcmDecrypt(_key, nonce, sealed16);
                // The counter is recorded only after the tag check passes, so a forged frame
                // cannot advance it; an inflate failure below still leaves it recorded.
                _lastCounter = (long)counter;
                return Inflate(deflated);
            }
        }

        private byte[] Inflate(byte[] input)
        {
            _inflater.SetInput(input);
            using (var output = new MemoryStream())
            {
                int read;
                while ((read = _inflater.Inflate(_buffer)) > 0)
                    output.Write(_buffer, 0, read);
                var message = output.ToArray();
                if (message.Length < TunnelFrame.HeaderSize)
                    throw new InvalidDataException("tunnel frame header missing");
                return message;
            }
        }
    }
}
