using System;
using System.Collections.Generic;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    // Throughput over the last few seconds.
    public sealed class ThroughputMeter
    {
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(5);

        private readonly Queue<Reading> _samples = new Queue<Reading>();

        public double UpBytesPerSecond { get; private set; }
        public double DownBytesPerSecond { get; private set; }

        public void Sample(long sent, long received, DateTime now)
        {
            _samples.Enqueue(new Reading {At = now, Sent = sent, Received = received});
            while (_samples.Count > 1 && now - _samples.Peek().At > Window)
                _samples.Dequeue();

            var oldest = _samples.Peek();
            double seconds = (now - oldest.At).TotalSeconds;
            UpBytesPerSecond = seconds > 0 ? (sent - oldest.Sent) / seconds : 0;
            DownBytesPerSecond = seconds > 0 ? (received - oldest.Received) / seconds : 0;
        }

        private struct Reading
        {
            public DateTime At;
            public long Sent;
            public long Received;
        }
    }

    /// <summary>
    /// Wire framing for one relayed TCP stream. Pure and shared by both sides.
    /// </summary>
    public static class TunnelFrame
    {
        public const byte Data = 0;
        public const byte Open = 1;
        public const byte Close = 2;
        public const int HeaderSize = 3;                // streamId:2 | flag:1

        public static byte[] Build(ushort streamId, byte flag, byte[] payload, int offset, int count)
        {
            var frame = new byte[HeaderSize + count];
            frame[0] = (byte)(streamId >> 8);
            frame[1] = (byte)streamId;
            frame[2] = flag;
            Buffer.BlockCopy(payload, offset, frame, HeaderSize, count);
            return frame;
        }

        public static ushort StreamId(byte[] frame)
        {
            return (ushort)((frame[0] << 8) | frame[1]);
        }
    }
}
