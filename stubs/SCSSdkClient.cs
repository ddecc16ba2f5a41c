/*
 * STAND-IN for the game telemetry plugin's SDK client (SCSSdkClient), which the game's own
 * plugin feeds through shared memory and which no machine here has. It reads the sample from a
 * JSON file named by the app setting "TelemetrySampleFile" (default telemetry-sample.json beside
 * the program), re-read whenever the file changes; no file, no sample. Its "scs_game" (Ets2 or Ats)
 * and "sdk_active" are the SDK's own fields. Every other key of the file
 * is kept in Rest and serialized back, so the sample is served as the file has it. The file's
 * "busJob" ({ id, count, sequence, attributes: [{ index, type, name, value }] }) and "events"
 * ({ session, entries: [{ kind, utc, gameTime, x, z, attributes: { name: value } }] }) are written,
 * as the game plugin would, into the named maps Local\TSGPSBusJob and Local\TSGPSEvents that
 * BusJobBlockReader and EventLogReader read (on Mono those maps are this process's own).
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCSSdkClient.Object;

namespace SCSSdkClient.Object
{
    public enum SCSGame { Unknown, Ets2, Ats }

    public class SCSTelemetry
    {
        [JsonProperty("scs_game")]
        public SCSGame Game { get; set; }
        [JsonProperty("sdk_active")]
        public bool SdkActive { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> Rest { get; set; } = new Dictionary<string, JToken>();

        public class GenericBlock
        {
            public string Id { get; set; }
            public uint Count { get; set; }
            public uint Sequence { get; set; }
            public List<GenericAttribute> Attributes { get; set; } = new List<GenericAttribute>();
        }

        public class GenericAttribute
        {
            public uint Index { get; set; }
            public uint Type { get; set; }
            public string Name { get; set; }
            public string Value { get; set; }
        }
    }
}

namespace SCSSdkClient
{
    public sealed class ScsTelemetryDataReader
    {
        public static readonly ScsTelemetryDataReader Instance = new ScsTelemetryDataReader();

        public static string SampleFile => Path.GetFullPath(ConfigurationManager.AppSettings["TelemetrySampleFile"]
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "telemetry-sample.json"));

        private DateTime _readAt;
        private SCSTelemetry _sample;

        // The newest sample; the wait is the game's, not needed for a file.
        public SCSTelemetry Sample(TimeSpan wait)
        {
            lock (this)
            {
                var file = new FileInfo(SampleFile);
                if (!file.Exists) return _sample = null;
                if (file.LastWriteTimeUtc != _readAt)
                {
                    _sample = JsonConvert.DeserializeObject<SCSTelemetry>(File.ReadAllText(file.FullName));
                    _readAt = file.LastWriteTimeUtc;
                    WriteBlocks(_sample);
                }
                return _sample;
            }
        }

        private static MemoryMappedViewAccessor _busJob, _events;
        // Held for the process's life: a collected map would take its name with it.
        private static readonly List<MemoryMappedFile> Maps = new List<MemoryMappedFile>();

        private static void WriteBlocks(SCSTelemetry sample)
        {
            if (sample.Rest.TryGetValue("busJob", out JToken busJob))
            {
                var block = busJob.ToObject<SCSTelemetry.GenericBlock>();
                var view = _busJob ?? (_busJob = Open("Local\\TSGPSBusJob", 73_728));
                view.Write(0, 0);
                view.Write(4, 1u);
                view.Write(8, block.Sequence);
                view.Write(12, block.Count);
                view.Write(16, (uint)block.Attributes.Count);
                Text(view, 20, block.Id, 64);
                for (int i = 0; i < block.Attributes.Count; i++)
                {
                    var a = block.Attributes[i];
                    long at = 84 + i * 136L;
                    view.Write(at, a.Index);
                    view.Write(at + 4, a.Type);
                    Text(view, at + 8, a.Name, 64);
                    Text(view, at + 72, a.Value, 64);
                }
            }
            if (sample.Rest.TryGetValue("events", out JToken events))
            {
                var view = _events ?? (_events = Open("Local\\TSGPSEvents", 1_413_152));
                var entries = ((JArray)events["entries"] ?? new JArray()).Cast<JObject>().ToList();
                view.Write(0, 2u);
                view.Write(8, (uint)entries.Count);
                view.Write(16, (long?)events["session"] ?? 0);
                // Only the newest 512 fit the ring; entry i is sequence number i + 1.
                for (int i = Math.Max(0, entries.Count - 512); i < entries.Count; i++)
                {
                    var e = entries[i];
                    uint seq = (uint)(i + 1);
                    long at = 32 + (seq - 1) % 512 * 2_760L;
                    var attributes = ((JObject)e["attributes"] ?? new JObject()).Properties().Take(24).ToList();
                    view.Write(at, seq);
                    view.Write(at + 4, (uint)attributes.Count);
                    view.Write(at + 8, (long?)e["utc"] ?? 0);
                    view.Write(at + 16, (uint?)e["gameTime"] ?? 0);
                    view.Write(at + 24, (double?)e["x"] ?? 0);
                    view.Write(at + 32, (double?)e["z"] ?? 0);
                    Text(view, at + 40, (string)e["kind"], 32);
                    for (int j = 0; j < attributes.Count; j++)
                    {
                        Text(view, at + 72 + j * 112, attributes[j].Name, 64);
                        Text(view, at + 136 + j * 112, (string)attributes[j].Value, 48);
                    }
                }
            }
        }

        private static MemoryMappedViewAccessor Open(string name, int size)
        {
            var map = MemoryMappedFile.CreateOrOpen(name, size, MemoryMappedFileAccess.ReadWrite);
            Maps.Add(map);
            return map.CreateViewAccessor(0, size);
        }

        // Zero-padded UTF-8, cut to fit.
        private static void Text(MemoryMappedViewAccessor view, long at, string text, int size)
        {
            var bytes = new byte[size];
            var utf8 = Encoding.UTF8.GetBytes(text ?? "");
            Array.Copy(utf8, bytes, Math.Min(utf8.Length, size));
            view.WriteArray(at, bytes, 0, size);
        }
    }
}
