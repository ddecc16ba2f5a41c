/*
 * STAND-IN for the game telemetry plugin's SDK client (SCSSdkClient), which the game's own
 * plugin feeds through shared memory and which no machine here has. It reads the sample from a
 * JSON file named by the app setting "TelemetrySampleFile" (default telemetry-sample.json beside
 * the program), re-read whenever the file changes; no file, no sample.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;
using SCSSdkClient.Object;

namespace SCSSdkClient.Object
{
    public enum SCSGame { Unknown, Ets2, Ats }

    public class SCSTelemetry
    {
        public SCSGame Game { get; set; }
        public bool SdkActive { get; set; }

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
                }
                return _sample;
            }
        }
    }
}
