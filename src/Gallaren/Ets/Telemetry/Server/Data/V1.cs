/*
 * The shapes of the extra data a phone's request asks for, as the local server answers them.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Gallaren.Ets.Telemetry.Server.Data
{
    /// <summary>
    /// Answer shape for game log lines; it has the same fields as FileLinesV1 except Exists.
    /// </summary>
    public class LogV1
    {
        public int Session { get; set; }
        public int Next { get; set; }
        public List<string> Lines { get; set; }
        public bool More { get; set; }
    }

    /// <summary>
    /// The paging fields of LogV1 plus Exists, for lines read from a file.
    /// </summary>
    public class FileLinesV1
    {
        public int Session { get; set; }
        public int Next { get; set; }
        public List<string> Lines { get; set; }
        public bool More { get; set; }
        public bool Exists { get; set; }
    }

    /// <summary>
    /// Session is a long here, while the log shapes use an int; Now is sent alongside the entries.
    /// </summary>
    public class EventsV1
    {
        public long Session { get; set; }
        public long Now { get; set; }
        public List<EventEntryV1> Entries { get; set; }
    }

    /// <summary>
    /// One event: its sequence number, kind, UTC time as a long, game time, X and Z position, and
    /// free-form attributes as a JSON object.
    /// </summary>
    public class EventEntryV1
    {
        public uint Seq { get; set; }
        public string Kind { get; set; }
        public long Utc { get; set; }
        public uint GameTime { get; set; }
        public double X { get; set; }
        public double Z { get; set; }
        public JObject Attributes { get; set; }
    }

    /// <summary>
    /// AverageSatisfaction is nullable while Count is not; attributes come as a list of indexed
    /// name/value pairs.
    /// </summary>
    public class BusJobV1
    {
        public string Id { get; set; }
        public uint Count { get; set; }
        public float? AverageSatisfaction { get; set; }
        public List<BusJobAttributeV1> Attributes { get; set; }
    }

    public class BusJobAttributeV1
    {
        public uint Index { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// A successful save read, with its values as JSON and a SaveDecodeV1 report; a failed read
    /// uses SaveFailedReadV1, which has an Error instead.
    /// </summary>
    public class SaveReadV1
    {
        public int Id { get; set; }
        public string Slot { get; set; }
        public long Time { get; set; }
        public JObject Values { get; set; }
        public SaveDecodeV1 Decode { get; set; }
    }

    public class SaveFailedReadV1
    {
        public string Slot { get; set; }
        public long Time { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// Decode report: the types that were not recognised, plus counts of the bytes and spans that
    /// were skipped.
    /// </summary>
    public class SaveDecodeV1
    {
        public List<SaveUnknownTypeV1> UnknownTypes { get; set; }
        public int SkippedBytes { get; set; }
        public int SkippedSpans { get; set; }
    }

    /// <summary>
    /// One unrecognised type, with the unit and field it appeared in and what it was read as.
    /// </summary>
    public class SaveUnknownTypeV1
    {
        public string Type { get; set; }
        public string Unit { get; set; }
        public string Field { get; set; }
        public string ReadAs { get; set; }
    }
}
