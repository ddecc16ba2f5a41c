/*
 * Reads an event log from a named shared memory ring of 512 fixed-size entries after a 32-byte
 * header, returning the entries the caller has not yet seen. Read compares the header's session
 * and newest sequence number with the caller's last-seen session and sequence to choose where to
 * start. ReadEntry decodes each slot and drops any whose stored sequence does not match the one
 * asked for. Each entry carries a kind, timestamps, an X/Z position and up to 24 name/value text
 * attributes.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json.Linq;

namespace Gallaren.Ets.Telemetry.Server.Data
{
    public class EventLogReader : IDisposable
    {
        public const string MapName = "Local\\TSGPSEvents";
        public const uint Version = 2;
        public const int Capacity = 512;
        public const int Attributes = 24;
        public const int HeaderSize = 32;
        /// <summary>
        /// 72 bytes of fixed fields plus 24 × (64 + 48) attribute bytes = 2,760.
        /// </summary>
        public const int EntrySize = 2_760;
        /// <summary>
        /// 32-byte header plus 512 × 2,760 = 1,413,152 bytes.
        /// </summary>
        public const int MapSize = 1_413_152;
        public const int NameSize = 64;
        public const int ValueSize = 48;
        private const int KindSize = 32;
        private readonly MemoryMappedFile _map;
        private readonly MemoryMappedViewAccessor _view;

        private static readonly Lazy<EventLogReader> _instance =
            new Lazy<EventLogReader>(() => new EventLogReader(MapName));
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static EventLogReader Instance => _instance.Value;

        public EventLogReader(string mapName)
        {
            try
            {
                _map = MemoryMappedFile.CreateOrOpen(mapName, MapSize, MemoryMappedFileAccess.ReadWrite);
                _view = _map.CreateViewAccessor(0, MapSize);
            }
            catch (Exception e)
            {
                Log.Warn("Event block unavailable", e);
            }
        }

        public EventsV1 Read(long seenSession, uint seenSeq)
        {
            // The version must be exactly 2; a newly created, zero-filled map gives null.
            if (_view == null || _view.ReadUInt32(0) != Version)
                return null;

            long session = _view.ReadInt64(16);
            uint newest = _view.ReadUInt32(8);
            // Starts after the caller's last seen entry, but only within the same session and only
            // when it is not ahead of the writer, and never before the oldest entry still in the
            // ring. Example: newest 600, seen 595 in the same session gives max(596, 89) = 596; a
            // different session gives max(1, 89) = 89. When newest is 0 the loop runs zero times.
            uint first = Math.Max(
                (uint)((seenSession == session && seenSeq <= newest ? (int)seenSeq : 0) + 1),
                (uint)(newest > Capacity ? (int)newest - Capacity + 1 : 1));
            var entries = new List<EventEntryV1>();
            for (uint seq = first; seq <= newest; seq++)
            {
                EventEntryV1 entry = ReadEntry(seq);
                if (entry != null)
                    entries.Add(entry);
            }

            return new EventsV1
            {
                Session = session,
                Now = SaveWatcher.ToUnixMs(DateTime.UtcNow),
                Entries = entries,
            };
        }

        private EventEntryV1 ReadEntry(uint seq)
        {
            // Sequence numbers start at 1 and wrap around the ring: seq 1 and seq 513 both use
            // slot 0 at offset 32.
            long offset = HeaderSize + (seq - 1u) % Capacity * (long)EntrySize;
            var bytes = new byte[EntrySize];
            _view.ReadArray(offset, bytes, 0, EntrySize);
            // The sequence is checked in the copy and again in the map after copying, so a slot
            // the writer has since reused for a newer entry is skipped.
            if (BitConverter.ToUInt32(bytes, 0) != seq || _view.ReadUInt32(offset) != seq)
                return null;

            // Count is clamped to 24 so a bad value cannot read past the entry.
            uint count = Math.Min(BitConverter.ToUInt32(bytes, 4), (uint)Attributes);
            var attributes = new JObject();
            for (int i = 0; i < count; i++)
            {
                // Attribute i starts at 72 + i × 112.
                int p = 72 + i * (NameSize + ValueSize);
                // A repeated name overwrites the earlier value in the JObject.
                attributes[Text(bytes, p, NameSize)] = Text(bytes, p + NameSize, ValueSize);
            }

            // Entry layout: seq at 0, count at 4, UTC at 8, game time at 16, X at 24, Z at 32,
            // kind text at 40.
            return new EventEntryV1
            {
                Seq = seq,
                Kind = Text(bytes, 40, KindSize),
                Utc = BitConverter.ToInt64(bytes, 8),
                GameTime = BitConverter.ToUInt32(bytes, 16),
                X = BitConverter.ToDouble(bytes, 24),
                Z = BitConverter.ToDouble(bytes, 32),
                Attributes = attributes,
            };
        }

        private static string Text(byte[] bytes, int offset, int size)
        {
            int end = Array.IndexOf(bytes, (byte)0, offset, size);
            return Encoding.UTF8.GetString(bytes, offset, (end < 0 ? offset + size : end) - offset);
        }

        public void Dispose()
        {
            _view?.Dispose();
            _map?.Dispose();
        }
    }
}
