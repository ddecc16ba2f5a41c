/*
 * Serializes save reads through a one-slot semaphore, so only one caller at a time touches the
 * cached decode, profile, stamp and hash fields. ReadAsync checks the profile id from telemetry
 * and rescans the save folders at most every three seconds. It calls DecodeAsync only when the
 * newest game.sii changes path, write time or length. Each call returns a deep copy of the cached
 * result with its age and freshness set, either whole or trimmed to a summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TalvaFen
{
    sealed class SaveGameReader
    {
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// MinValue makes the first call both rescan the disk and send a full snapshot, since the
        /// elapsed time far exceeds the 3 and 30 second limits.
        /// </summary>
        DateTime checkedAt = DateTime.MinValue, fullSentAt = DateTime.MinValue;
        string profile = "", stamp = "", sentHash = "";
        JObject cached;

        public async Task<JObject> ReadAsync(JObject telemetry)
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                string id = (string)telemetry?["lorrivex_profile_id"] ?? "";
                // The id must be an even-length hex string of 2 to 256 characters, which also
                // keeps separators and spaces out of the folder paths and the unquoted decoder
                // argument it is joined into.
                if (telemetry?.SelectToken("game.connected")?.Value<bool?>() != true || !System.Text.RegularExpressions.Regex.IsMatch(id, @"\A(?:[a-fA-F0-9]{2}){1,128}\z"))
                    return Unavailable("active_profile_unavailable");
                // A profile switch, compared case-insensitively, clears every per-profile value,
                // so the new profile is rescanned at once and gets a full snapshot.
                if (!string.Equals(profile, id, StringComparison.OrdinalIgnoreCase))
                {
                    profile = id; stamp = ""; cached = null; checkedAt = DateTime.MinValue; sentHash = "";
                }
                // Between scans the cached result is reused, so a newly written save shows up up
                // to about three seconds late.
                if ((DateTime.UtcNow - checkedAt).TotalSeconds >= 3)
                {
                    checkedAt = DateTime.UtcNow;
                    string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    string game = Path.Combine(documents, "Euro Truck Simulator 2");
                    IEnumerable<string> games(string root) { string d = Path.Combine(game, root, id, "save"); return Directory.Exists(d) ? Directory.GetDirectories(d).Select(x => Path.Combine(x, "game.sii")).Where(File.Exists) : Enumerable.Empty<string>(); }
                    // Searches both profiles and steam_profiles under this id and ranks the
                    // game.sii of every save slot by latest write time.
                    var candidates = new[] { "profiles", "steam_profiles" }.SelectMany(games).Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
                    if (candidates.Length == 0)
                    {
                        cached = null;
                        return Unavailable("save_not_found");
                    }
                    FileInfo file = candidates[0];
                    // For example, an unchanged file gives the same key and skips the decoder,
                    // while a rewrite changes the ticks or length and forces a new decode.
                    string key = file.FullName + "|" + file.LastWriteTimeUtc.Ticks + "|" + file.Length;
                    // An unavailable result is still cached but the stamp is left unchanged, so
                    // the next scan decodes again instead of keeping the failure.
                    if (key != stamp || cached == null) { cached = await DecodeAsync(file.DirectoryName, id).ConfigureAwait(false); if ((string)cached["status"] != "unavailable")
                        {
                            stamp = key;
                            try
                            {
                                Directory.CreateDirectory(ClientStore.DataDir);
                                // Any error writing this copy is swallowed, so a disk problem does
                                // not change the returned result.
                                File.WriteAllText(Path.Combine(ClientStore.DataDir, "save-reader-last.json"), cached.ToString());
                            }
                            catch { }
                        } }
                }
                if (cached == null) return Unavailable("save_not_read");
                // The copy keeps the per-call status, age and full_snapshot fields below out of
                // the cache.
                JObject result = (JObject)cached.DeepClone();
                if ((string)result["status"] == "unavailable") return result;
                if (DateTime.TryParse((string)result.SelectToken("save.game_modified_at"), null, System.Globalization.DateTimeStyles.RoundtripKind, out DateTime modified))
                {
                    double seconds = (DateTime.UtcNow - modified.ToUniversalTime()).TotalSeconds;
                    result["snapshot_age_seconds"] = Math.Max(0, Math.Round(seconds));
                    // For example, a save modified 90 seconds ago gives age 90 and
                    // snapshot_recent, and 200 seconds gives snapshot_stale. A time up to 30
                    // seconds ahead still counts as recent, with its negative age reported as 0.
                    result["status"] = seconds >= -30 && seconds <= 120 ? "snapshot_recent" : "snapshot_stale";
                }
                string hash = (string)result.SelectToken("save.game_sha256") ?? "";
                // For example, an unchanged hash 10 seconds after the last full send falls through
                // to the summary below.
                if (hash != sentHash || (DateTime.UtcNow - fullSentAt).TotalSeconds >= 30)
                {
                    sentHash = hash; fullSentAt = DateTime.UtcNow; result["full_snapshot"] = true;
                    return result;
                }
                // The summary carries only status, hash, age, modification time and job_kind.
                return new JObject { ["schema"]=1, ["source"]="ets2_save_readonly", ["status"]=result["status"], ["profile_id"]=id, ["full_snapshot"]=false, ["game_sha256"]=hash, ["snapshot_age_seconds"]=result["snapshot_age_seconds"], ["game_modified_at"]=result.SelectToken("save.game_modified_at"), ["job_kind"]=result["job_kind"] };
            }
            catch (Exception e) { cached = null; return Unavailable("reader_error:" + e.GetType().Name); }
            finally { gate.Release(); }
        }

        static JObject Unavailable(string reason) => new JObject { ["schema"] = 1, ["source"] = "ets2_save_readonly", ["status"] = "unavailable", ["reason"] = reason };

        /// <summary>
        /// Runs the bundled node.exe on reader.mts with the save folder and id as arguments and
        /// parses its standard output as one JSON object.
        /// </summary>
        static async Task<JObject> DecodeAsync(string folder, string id)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SaveReader");
            string node = Path.Combine(dir, "node.exe"), script = Path.Combine(dir, "reader.mts");
            if (!File.Exists(node) || !File.Exists(script)) return Unavailable("save_reader_components_missing");
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(node, "--max-old-space-size=384 --disable-warning=ExperimentalWarning --disable-warning=MODULE_TYPELESS_PACKAGE_JSON --experimental-transform-types \"" + script + "\" \"" + folder + "\" " + id)
                { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true, WorkingDirectory=dir };
                process.Start();
                // Both streams start draining before the wait, so a full pipe buffer cannot stall
                // the child until the timeout.
                var stdout = process.StandardOutput.ReadToEndAsync(); var stderr = process.StandardError.ReadToEndAsync();
                if (!await Task.Run(() => process.WaitForExit(8000)).ConfigureAwait(false)) { try { process.Kill(); } catch { } return Unavailable("save_decode_timeout"); }
                string json = await stdout.ConfigureAwait(false); await stderr.ConfigureAwait(false);
                // Output over 60000 UTF-8 bytes is rejected before parsing.
                if (System.Text.Encoding.UTF8.GetByteCount(json) > 60000) return Unavailable("evidence_too_large");
                // Output that is not a JSON object throws here, and ReadAsync's catch clears the
                // cache and reports the exception type.
                return JObject.Parse(json);
            }
        }
    }
}
