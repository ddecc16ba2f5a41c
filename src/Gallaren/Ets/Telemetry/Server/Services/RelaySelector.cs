/*
 * Fetches the relay list from the API and picks the relay with the lowest median ping time,
 * probing all candidates in parallel. PingAsync is also used by itself to check a single relay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Gallaren.Ets.Telemetry.Server.Services
{
    /// <summary>
    /// Picks the relay with the lowest network round-trip time. No geographic data is needed,
    /// a plain ping to each relay is sufficient.
    /// </summary>
    public static class RelaySelector
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const int Probes = 3;
        private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(3);

        public static async Task<IReadOnlyList<string>> ListAsync(HttpClient http, string apiBaseUrl)
        {
            var relays = JArray.Parse(await http.GetStringAsync(apiBaseUrl + "/api/relays"));
            // Trailing slashes are trimmed so that "/ping" appends cleanly and the URLs compare
            // equal to stored and excluded ones.
            return relays.Select(r => ((string)r["url"]).TrimEnd('/')).ToList();
        }

        /// <param name="excluded">Relays not to pick even if they are nearest, because they just
        /// had a join refused or were found to be gone. They are skipped only when others remain.</param>
        public static async Task<string> MeasureAsync(HttpClient http, string apiBaseUrl, ICollection<string> excluded)
        {
            var all = await ListAsync(http, apiBaseUrl);
            var candidates = all.Where(url => !excluded.Contains(url)).ToList();
            // When every relay is excluded, all of them are measured rather than returning
            // nothing.
            if (candidates.Count == 0) candidates = all.ToList();
            var medians = await Task.WhenAll(candidates.Select(url => MedianRttAsync(http, url)));
            string best = null;
            var bestMs = double.MaxValue;
            for (var i = 0; i < candidates.Count; i++)
            {
                // The comparison is strict, so on a tie the earlier relay wins. A relay at
                // double.MaxValue is never picked, so null is returned when no relay answers or
                // the list is empty.
                if (medians[i] < bestMs)
                {
                    bestMs = medians[i];
                    best = candidates[i];
                }
            }
            return best;
        }

        /// <summary>One ping with a short timeout. False means the relay is gone or not
        /// answering.</summary>
        public static async Task<bool> PingAsync(HttpClient http, string url)
        {
            try
            {
                // A timeout, a failed request and a non-success status all give false.
                using (var cts = new System.Threading.CancellationTokenSource(PingTimeout))
                using (var response = await http.GetAsync(url + "/ping", cts.Token))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Up to three probes, the median of the successful ones. A relay that answers none at all
        /// gets double.MaxValue, so it is never chosen over one that answers.
        /// </summary>
        private static async Task<double> MedianRttAsync(HttpClient http, string url)
        {
            var samples = new List<double>();
            for (var i = 0; i < Probes; i++)
            {
                var watch = Stopwatch.StartNew();
                // Probing stops at the first failure, so the samples hold only the answers before
                // it.
                if (!await PingAsync(http, url)) break;
                samples.Add(watch.Elapsed.TotalMilliseconds);
            }
            if (samples.Count == 0)
            {
                Log.InfoFormat("Relay {0}: not answering", url);
                return double.MaxValue;
            }
            samples.Sort();
            // For an even count this takes the lower median: 3 samples give index 1, and 2 samples
            // give index 0, the faster one.
            var median = samples[(samples.Count - 1) / 2];
            Log.InfoFormat("Relay {0}: median RTT {1:F0} ms", url, median);
            return median;
        }
    }
}
