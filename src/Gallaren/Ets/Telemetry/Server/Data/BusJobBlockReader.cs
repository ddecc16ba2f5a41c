/*
 * Reads a bus-job block from a named shared memory map, creating the map if it is absent, and
 * turns it into a GenericBlock and then a BusJobV1. Read takes a consistent snapshot using a
 * sequence counter at offset 0: an odd value means a write is in progress, and a copy counts only
 * if the counter is unchanged after it. Parse decodes the copied header and up to 512 fixed-size
 * attribute records, and Text cuts each 64-byte string at its first zero byte. The last good parse
 * stays in _last and is returned when every attempt fails.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using log4net;
using SCSSdkClient.Object;

namespace Gallaren.Ets.Telemetry.Server.Data
{
    public class BusJobBlockReader : IDisposable
    {
        public const string MapName = "Local\\TSGPSBusJob";
        /// <summary>
        /// Room for the header plus a full set of records: 84 + 512 × 136 = 69,716 bytes.
        /// </summary>
        public const int MapSize = 73_728;
        public const int Capacity = 512;
        public const int ConfigOffset = 8;
        public const int AttributesOffset = 84;
        /// <summary>
        /// One record: 4-byte index, 4-byte type, then 64-byte name and 64-byte value texts.
        /// </summary>
        public const int AttributeSize = 136;
        private const int TextSize = 64;
        private const int ReadAttempts = 5;
        private const int SequenceOffset = 0;
        private const int VersionOffset = 4;
        private readonly MemoryMappedFile _map;
        private readonly MemoryMappedViewAccessor _view;
        /// <summary>
        /// Last successful parse; null until the first consistent read.
        /// </summary>
        private SCSTelemetry.GenericBlock _last;

        private static readonly Lazy<BusJobBlockReader> _instance =
            new Lazy<BusJobBlockReader>(() => new BusJobBlockReader(MapName));
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static BusJobBlockReader Instance => _instance.Value;

        public BusJobBlockReader(string mapName)
        {
            try
            {
                // A newly created map is zero-filled, so Read returns null until a writer sets the
                // version field at offset 4.
                _map = MemoryMappedFile.CreateOrOpen(mapName, MapSize, MemoryMappedFileAccess.ReadWrite);
                _view = _map.CreateViewAccessor(0, MapSize);
            }
            catch (Exception e)
            {
                // On failure _view stays null and every Read returns null.
                Log.Warn("Bus job block unavailable", e);
            }
        }

        public SCSTelemetry.GenericBlock Read()
        {
            if (_view == null || _view.ReadUInt32(VersionOffset) == 0)
                return null;

            for (int attempt = 0; attempt < ReadAttempts; attempt++)
            {
                int sequence = _view.ReadInt32(SequenceOffset);
                // An odd counter means the writer is mid-update, so this attempt is abandoned.
                if ((sequence & 1) != 0)
                {
                    Thread.Yield();
                    continue;
                }

                // The stored count at offset 16 is clamped to Capacity so the copy never runs past
                // the map; 3 records give 84 + 3 × 136 = 492 bytes.
                uint stored = Math.Min(_view.ReadUInt32(16), (uint)Capacity);
                var bytes = new byte[AttributesOffset + (int)stored * AttributeSize];
                _view.ReadArray(0, bytes, 0, bytes.Length);
                // If the counter moved during the copy, the bytes may mix two writes and the loop
                // tries again.
                if (_view.ReadInt32(SequenceOffset) == sequence)
                    return _last = Parse(bytes, stored);
            }

            // After five failed attempts the previous snapshot is reused, which may be stale or
            // null.
            return _last;
        }

        private static SCSTelemetry.GenericBlock Parse(byte[] bytes, uint stored)
        {
            var result = new SCSTelemetry.GenericBlock
            {
                Sequence = BitConverter.ToUInt32(bytes, ConfigOffset),
                Count = BitConverter.ToUInt32(bytes, ConfigOffset + 4),
                Id = Text(bytes, ConfigOffset + 12),
            };

            for (int i = 0; i < stored; i++)
            {
                // Record i starts at 84 + i × 136, so record 2 starts at 356.
                int offset = AttributesOffset + i * AttributeSize;
                result.Attributes.Add(new SCSTelemetry.GenericAttribute
                {
                    Index = BitConverter.ToUInt32(bytes, offset),
                    Type = BitConverter.ToUInt32(bytes, offset + 4),
                    Name = Text(bytes, offset + 8),
                    Value = Text(bytes, offset + 8 + TextSize),
                });
            }

            return result;
        }

        private static string Text(byte[] bytes, int offset)
        {
            // With no zero byte in the window, all 64 bytes are decoded as UTF-8.
            int end = Array.IndexOf(bytes, (byte)0, offset, TextSize);
            return Encoding.UTF8.GetString(bytes, offset, (end < 0 ? offset + TextSize : end) - offset);
        }

        /// <summary>
        /// A null block gives null; the block's Sequence and each attribute's Type are not carried
        /// over.
        /// </summary>
        public static BusJobV1 ToBusJob(SCSTelemetry.GenericBlock block, float? averageSatisfaction)
        {
            return block != null ? new BusJobV1
            {
                Id = block.Id,
                Count = block.Count,
                AverageSatisfaction = averageSatisfaction,
                Attributes = block.Attributes.Select(a => new BusJobAttributeV1
                {
                    Index = a.Index,
                    Name = a.Name,
                    Value = a.Value,
                }).ToList(),
            } : null;
        }

        public void Dispose()
        {
            _view?.Dispose();
            _map?.Dispose();
        }
    }
}
