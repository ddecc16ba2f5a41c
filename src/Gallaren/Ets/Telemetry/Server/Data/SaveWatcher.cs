/*
 * Watches the game's save folders on a background thread and reads the requested values from the
 * newest save for the apps that ask for them. Asked stores each device's request; Tick, run every
 * 100 ms while the game process is up and every 1000 ms otherwise, expires old asks, merges their
 * paths and, at most every 500 ms, starts a single background ReadSave on the newest quiet
 * game.sii. Take publishes a successful read into _read with a fresh Id, or counts failures for
 * each file and write time and publishes _failedRead after the third. ReadFor and FailedReadFor
 * give these results to callers, and values are sent only when the caller's SaveSeen differs from
 * the read's Id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Gallaren.Ets.Telemetry.Server.Helpers;
using log4net;
using Newtonsoft.Json.Linq;
using SCSSdkClient;
using SCSSdkClient.Object;
using SIIDecryptSharp;

namespace Gallaren.Ets.Telemetry.Server.Data
{
    public static class SaveWatcher
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int IntervalMs = 100;
        private const int IdleIntervalMs = 1000;
        private static readonly TimeSpan ScanInterval = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// A save must be unchanged for 300 ms before it is read, so a file still being written is
        /// passed over until a later scan.
        /// </summary>
        private static readonly TimeSpan QuietFor = TimeSpan.FromMilliseconds(300);

        /// <summary>
        /// After three failed reads of the same file and write time, Tick stops retrying until the
        /// file is written again.
        /// </summary>
        private const int MaxReadAttempts = 3;

        /// <summary>
        /// An ask expires one second after it arrives unless the device asks again.
        /// </summary>
        private static readonly TimeSpan AskLasts = TimeSpan.FromSeconds(1);
        /// <summary>
        /// When only the requested paths change on an already-read file, the file is reread at most
        /// once every 5 s.
        /// </summary>
        private static readonly TimeSpan PathsRereadAfter = TimeSpan.FromSeconds(5);

        /// <summary>
        /// One device's latest request, replaced whole by each Asked call.
        /// </summary>
        private class Ask
        {
            public List<SavePath> Paths;
            public DateTime After; // MinValue when the app sent no time
            public DateTime At;
            public string SaveDir;
        }

        /// <summary>
        /// Outcome of one ReadSave; Id is set only in Take, and only on success.
        /// </summary>
        private class Read
        {
            public int Id;
            public string FullName;
            public DateTime WrittenAt;
            public string PathsKey;
            public JObject Values;
            public BSII_DecodeReport Decode;
            public Exception Error;
            public long Milliseconds;
        }

        /// <summary>
        /// Guards Asks only; the fields below are used on the loop thread, apart from the two
        /// volatile ones.
        /// </summary>
        private static readonly object Lock = new object();

        // Keyed by the device, so a second phone does not take the first one's
        // place.
        private static readonly Dictionary<string, Ask> Asks = new Dictionary<string, Ask>();

        private static Thread _thread;
        /// <summary>
        /// Volatile because ReadFor and FailedReadFor read these outside the lock while Take
        /// replaces them.
        /// </summary>
        private static volatile Read _read;
        private static volatile SaveFailedReadV1 _failedRead;

        /// <summary>
        /// At most one save read is in flight at a time.
        /// </summary>
        private static Task<Read> _reading;
        private static string _saveDir;
        private static DateTime _lastScan;
        private static DateTime _lastReadStart;

        private static string _failedPath;
        private static DateTime _failedWrittenAt;
        private static int _failedAttempts;

        /// <summary>
        /// Lets a repeating failure be logged once instead of every tick.
        /// </summary>
        private static string _lastError;

        // Not from 1: the app outlives the server, so the number it has
        // stored may belong to the one before this one.
        private static int _nextId = new Random().Next(1, 1073741823);

        public static void Start()
        {
            // A second call does nothing; the thread is a background thread, so it does not keep
            // the process alive.
            if (_thread != null)
                return;

            _thread = new Thread(Loop)
            {
                IsBackground = true,
                Name = "SaveWatcher",
                Priority = ThreadPriority.BelowNormal,
            };
            _thread.Start();
        }

        public static void Asked(AppRequest request, string saveDir)
        {
            // A request without save paths leaves the stored asks as they are.
            if (request.Save == null)
                return;

            lock (Lock)
            {
                // A null DeviceId shares the "" key; a SaveAfter of 0 or less means no lower bound
                // on the write time.
                Asks[request.DeviceId ?? ""] = new Ask
                {
                    Paths = request.Save,
                    After = request.SaveAfter > 0 ? FromUnixMs(request.SaveAfter) : DateTime.MinValue,
                    At = DateTime.UtcNow,
                    SaveDir = saveDir,
                };
            }
        }

        // What each of the caller's paths leads to here, with the moment it was
        // read - and nothing else, when their copy of it is in date.
        public static SaveReadV1 ReadFor(AppRequest request)
        {
            // A local copy, so a read swapped in by Take midway cannot mix two results.
            var read = _read;
            if (request.Save == null || read == null)
                return null;

            var response = new SaveReadV1
            {
                Id = read.Id,
                Slot = SlotOf(read.FullName),
                Time = ToUnixMs(read.WrittenAt),
            };

            // A caller whose SaveSeen already equals Id gets only Id, Slot and Time; otherwise it
            // gets each of its paths the read found, and paths not found are left out.
            if (request.SaveSeen != read.Id)
            {
                response.Values = new JObject();
                foreach (SavePath path in request.Save)
                    if (read.Values.TryGetValue(path.Text, out JToken value))
                        response.Values[path.Text] = value;

                response.Decode = DecodeOf(read.Decode);
            }

            return response;
        }

        public static SaveFailedReadV1 FailedReadFor(AppRequest request)
        {
            return request.Save != null ? _failedRead : null;
        }

        public static SaveDecodeV1 DecodeOf(BSII_DecodeReport report)
        {
            // A clean report gives null, so nothing about decoding is sent.
            if (report == null || report.Clean)
                return null;

            return new SaveDecodeV1
            {
                UnknownTypes = report.UnknownTypes.Select(u => new SaveUnknownTypeV1
                {
                    Type = "0x" + u.Type.ToString("X2"),
                    Unit = u.Unit,
                    Field = u.Field,
                    ReadAs = u.ReadAs,
                }).ToList(),
                SkippedBytes = report.SkippedBytes,
                SkippedSpans = report.SkippedSpans,
            };
        }

        public static SaveFailedReadV1 FailedReadOf(string fullName, DateTime writtenAt, Exception error)
        {
            return new SaveFailedReadV1
            {
                Slot = SlotOf(fullName),
                Time = ToUnixMs(writtenAt),
                Error = error.GetType().Name,
            };
        }

        public static long ToUnixMs(DateTime utc)
        {
            // One second after the epoch gives 1000; the cast truncates any fraction.
            return (long)(utc - UnixEpoch).TotalMilliseconds;
        }

        private static DateTime FromUnixMs(long ms)
        {
            return UnixEpoch.AddMilliseconds(ms);
        }

        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // The folder that names the save.
        private static string SlotOf(string fullName)
        {
            // For "saves\slot3\game.sii" this gives "slot3".
            return Path.GetFileName(Path.GetDirectoryName(fullName));
        }

        private static void Loop()
        {
            while (true)
            {
                // Sampled once per pass, so the sleep below matches the state Tick saw.
                bool running = Ets2ProcessHelper.IsEts2Running;

                try
                {
                    Tick(running);
                    _lastError = null;
                }
                catch (Exception e)
                {
                    string error = e.GetType().Name + ": " + e.Message;
                    if (error != _lastError)
                        Log.Warn("Save watch failed; retrying silently", e);
                    // Kept until a tick succeeds, so an identical failure on each pass is logged
                    // only the first time.
                    _lastError = error;
                }

                Thread.Sleep(running ? IntervalMs : IdleIntervalMs);
            }
        }

        private static void Tick(bool running)
        {
            // With the game not running there is no telemetry, so game is "ets2" and saveDir
            // becomes null below.
            SCSTelemetry telemetry = running ? ScsTelemetryDataReader.Instance.Sample(TimeSpan.FromMilliseconds(100)) : null;
            string game = telemetry?.Game == SCSGame.Ats ? "ats" : "ets2";

            DateTime now = DateTime.UtcNow;
            List<SavePath> paths;
            DateTime after;
            string saveDir;

            lock (Lock)
            {
                foreach (string key in Asks.Where(a => now - a.Value.At >= AskLasts).Select(a => a.Key).ToList())
                    Asks.Remove(key);

                var asks = Asks.Values.ToList();

                // No save directory unless the SDK is active; otherwise the most recent ask's
                // directory, or the current one when no ask is left.
                saveDir = telemetry?.SdkActive != true ? null :
                    asks.Count > 0 ? asks.OrderByDescending(a => a.At).First().SaveDir : _saveDir;

                // Dedupe on text: the same path from two apps reads once.
                paths = asks.SelectMany(a => a.Paths)
                    .GroupBy(p => p.Text).Select(g => g.First())
                    .OrderBy(p => p.Text, StringComparer.Ordinal)
                    .ToList();

                // The earliest After of all asks, so a save newer than it is read; one ask with no
                // time gives MinValue and no bound.
                after = asks.Count > 0 ? asks.Min(a => a.After) : DateTime.MinValue;
            }

            if (saveDir != _saveDir)
            {
                // The save directory changed: the old one's reads mean
                // nothing more.
                _saveDir = saveDir;
                // Clearing _reading drops an in-flight read's result; its task still runs to the
                // end.
                _read = null;
                _failedRead = null;
                _reading = null;
            }

            if (_reading?.IsCompleted == true)
            {
                Task<Read> done = _reading;
                _reading = null;
                // ReadSave catches its own exceptions, so Result returns a Read rather than
                // throwing.
                Take(done.Result, game);
            }

            if (paths.Count == 0)
                return; // nobody is asking
            // Waits for any running read, needs a save directory, and scans at most every 500 ms.
            if (_reading != null || saveDir == null || now - _lastScan < ScanInterval)
                return;
            _lastScan = now;

            FileInfo newest = NewestSave(saveDir, now);
            if (newest == null)
                return;

            DateTime writtenAt = newest.LastWriteTimeUtc;
            string pathsKey = string.Join(";", paths.Select(p => p.Text));

            Read previous = _read;
            // True when the newest file and its write time match the published read.
            bool samePaths = previous != null && previous.FullName == newest.FullName
                && previous.WrittenAt == writtenAt;
            // Skips a save not newer than the earliest ask, and an already-read file version
            // unless the paths changed and 5 s have passed since the last read started; a path
            // added 2 s after a read waits 3 s more.
            if (writtenAt <= after
                || samePaths && (previous.PathsKey == pathsKey
                    || now - _lastReadStart < PathsRereadAfter))
            {
                return;
            }

            // Gives up on this exact file version after three failures; a new write changes
            // writtenAt and allows retries.
            if (newest.FullName == _failedPath && writtenAt == _failedWrittenAt
                && _failedAttempts >= MaxReadAttempts)
            {
                return;
            }

            _lastReadStart = now;
            // Runs on the thread pool; Take picks up the result on a later tick.
            _reading = Task.Run(() => ReadSave(newest.FullName, writtenAt, paths, pathsKey));
        }

        private static FileInfo NewestSave(string saveDir, DateTime now)
        {
            try
            {
                if (!Directory.Exists(saveDir))
                    return null;

                FileInfo newest = Directory.EnumerateDirectories(saveDir)
                    .Select(slot => new FileInfo(Path.Combine(slot, "game.sii")))
                    .Where(file => file.Exists)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .FirstOrDefault();

                // The most recently written game.sii among the direct subfolders, returned only
                // once untouched for 300 ms; otherwise null and the next scan tries again.
                return newest != null && now - newest.LastWriteTimeUtc >= QuietFor ? newest : null;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null; // the profile or a slot is being swapped
            }
        }

        private static Read ReadSave(string fullName, DateTime writtenAt, List<SavePath> paths, string pathsKey)
        {
            var read = new Read { FullName = fullName, WrittenAt = writtenAt, PathsKey = pathsKey };
            Stopwatch elapsed = Stopwatch.StartNew();

            try
            {
                // The library takes a path and reads the file itself.
                byte[] decrypted = Decryptor.Decrypt(fullName, out read.Decode, true);
                using (var stream = new StreamReader(new MemoryStream(decrypted), System.Text.Encoding.UTF8))
                    read.Values = SaveReader.Read(stream, paths);
            }
            catch (Exception e)
            {
                read.Error = e;
            }

            // Timed whether the read succeeded or failed.
            read.Milliseconds = elapsed.ElapsedMilliseconds;
            return read;
        }

        private static void Take(Read read, string game)
        {
            if (read.Error != null)
            {
                // Counts consecutive failures of one file version; a different file or write time
                // restarts at 1.
                _failedAttempts = read.FullName == _failedPath && read.WrittenAt == _failedWrittenAt
                    ? _failedAttempts + 1
                    : 1;
                _failedPath = read.FullName;
                _failedWrittenAt = read.WrittenAt;

                // Earlier failures are retried silently on later scans; only the third is logged
                // and reported to callers.
                if (_failedAttempts >= MaxReadAttempts)
                {
                    Log.Warn("[" + game + "] Could not read '" + read.FullName + "'", read.Error);
                    _failedRead = FailedReadOf(read.FullName, read.WrittenAt, read.Error);
                }

                return;
            }

            // Incremented from the random start, so each successful read gets a new Id that makes
            // callers with an older SaveSeen take the values again.
            read.Id = Interlocked.Increment(ref _nextId);
            _read = read;
            // A successful read clears any failure report.
            _failedRead = null;
            Log.InfoFormat("[{0}] Read save {1} in {2} ms", game, SlotOf(read.FullName), read.Milliseconds);
        }
    }
}
