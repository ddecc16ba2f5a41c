/*
 * AppRequest.From turns one ping's headers into an AppRequest, checking and capping each header
 * and leaving each group unset when nothing valid came in. GameLogFilter keeps shared static state
 * under one lock: the live patterns with the time each was last asked for, the refused patterns,
 * and a window of matching lines addressed by session and absolute index. Per ping, Asked
 * registers or refreshes the phone's patterns and LinesFor pages the window from the phone's
 * pointer. A file watcher feeds Add, which matches lines outside the lock. TakeRescan and Reset
 * start a new session, emptying the window and invalidating every pointer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Gallaren.Ets.Telemetry.Server.Data
{
    /// <summary>
    /// What the phone asked this ping, parsed off its request headers.
    /// </summary>
    public class AppRequest
    {
        public const string QuickSaveHeader = "X-TSGPS-Quick-Save";
        public const string SaveHeader = "X-TSGPS-Save";
        public const string SaveAfterHeader = "X-TSGPS-Save-After";
        public const string SaveSeenHeader = "X-TSGPS-Save-Seen";
        public const string ConfigHeader = "X-TSGPS-Config";
        public const string LogHeader = "X-TSGPS-Log";
        public const string LogSeenHeader = "X-TSGPS-Log-Seen";
        public const string ModuleHeader = "X-TSGPS-Module";
        public const string ProfileHeader = "X-TSGPS-Profile";
        public const string ProfileKeysHeader = "X-TSGPS-Profile-Keys";
        public const string FilesHeader = "X-TSGPS-Files";
        public const string FilesSeenHeader = "X-TSGPS-Files-Seen";
        // Telematic events: the phone's pointer into them, and the recipe and one-shot button press.
        public const string EventsSeenHeader = "X-TSGPS-Events-Seen";
        public const string InfotainmentRecipeHeader = "X-TSGPS-Infotainment-Recipe";
        public const string InfotainmentPressHeader = "X-TSGPS-Infotainment-Press";

        // The caps on what one request may ask for.
        const int MaxConfigKeys = 32;
        const int MaxLogPatterns = 8;
        const int MaxLogPatternLength = 256;
        const int MaxModules = 8;
        const int MaxModuleLength = 64;
        const int MaxFiles = 4;
        const int MaxFileTemplateLength = 200;
        const int MaxInfotainmentRecipeLength = 1024;

        /// <summary>
        /// Only lowercase letters, digits and hyphens, 1 to 32 of them; \z anchors at the true end,
        /// so a trailing newline fails, where $ would let it pass.
        /// </summary>
        static readonly Regex FileNameRegex = new Regex("^[a-z0-9-]{1,32}\\z", RegexOptions.Compiled);

        public string DeviceId { get; set; }

        /// <summary>
        /// Null when the header is missing or not plain digits.
        /// </summary>
        public uint? QuickSave { get; set; }

        /// <summary>Various save files the phone has selected.</summary>
        public List<SavePath> Save { get; set; }

        /// <summary>The newest save already on the phone.</summary>
        public long SaveAfter { get; set; }

        /// <summary>Server revision the phone currently has.</summary>
        public int? SaveSeen { get; set; }

        /// <summary>The config settings the phone wants, by key.</summary>
        public List<string> Config { get; set; }

        /// <summary>
        /// Regexes for the lines of the game's log the phone wants, and its read position.
        /// </summary>
        public List<string> Log { get; set; }
        /// <summary>
        /// Both stay 0 unless Log-Seen holds "session:next", e.g. "12345:40" gives 12345 and 40.
        /// </summary>
        public int LogSession { get; set; }
        public int LogNext { get; set; }

        /// <summary>The module names the phone asks about.</summary>
        public List<string> Modules { get; set; }

        /// <summary>Which game and profile the phone's settings scope to.</summary>
        public string ProfileType { get; set; }
        public string ProfileId { get; set; }

        /// <summary>The files the phone asked for, and the regexes for their lines.</summary>
        public List<FileAsk> Files { get; set; }
        /// <summary>
        /// EventsSession stays null, and EventsSeq 0, unless Events-Seen parsed.
        /// </summary>
        public long? EventsSession { get; set; }
        public uint EventsSeq { get; set; }
        /// <summary>
        /// Zero serials are rejected in From, so a serial of 0 means no recipe came.
        /// </summary>
        public uint InfotainmentRecipeSerial { get; set; }
        public byte[] InfotainmentRecipe { get; set; }
        /// <summary>
        /// InfotainmentRequest 0 means no press came; the target may be 0.
        /// </summary>
        public uint InfotainmentRequest { get; set; }
        public uint InfotainmentTarget { get; set; }

        /// <summary>
        /// header may return null for a missing header; each read turns that into an empty string,
        /// or into a failed TryParse.
        /// </summary>
        public static AppRequest From(string deviceId, Func<string, string> header)
        {
            var asking = new AppRequest { DeviceId = deviceId };

            uint quick;
            // NumberStyles.None accepts digits only, so "+5", " 5" or "-1" leave QuickSave null.
            if (uint.TryParse(header(QuickSaveHeader), NumberStyles.None, CultureInfo.InvariantCulture, out quick))
                asking.QuickSave = quick;

            var save = SavePath.ParseList(header(SaveHeader));
            if (save.Count > 0)
            {
                asking.Save = save;
                // A missing or bad Save-After leaves SaveAfter 0, since a failed TryParse outputs
                // 0.
                long.TryParse(header(SaveAfterHeader), NumberStyles.None, CultureInfo.InvariantCulture, out var at);
                asking.SaveAfter = at;
                if (int.TryParse(header(SaveSeenHeader), NumberStyles.None, CultureInfo.InvariantCulture, out var seen))
                    asking.SaveSeen = seen;
            }

            // Take runs after Split drops blanks, so the first 32 non-empty keys are kept;
            // duplicates are not removed.
            var keys = Split(header(ConfigHeader)).Take(MaxConfigKeys).ToList();
            if (keys.Count > 0) asking.Config = keys;

            // Encoded, because a pattern is not a filename's charset.
            var patterns = Split(header(LogHeader))
                .Select(Uri.UnescapeDataString)
                .Where(p => p.Length <= MaxLogPatternLength)
                .Take(MaxLogPatterns)
                .ToList();
            // Patterns are decoded before the length check, so the 256 cap is on decoded text, and
            // the 8 kept are the first 8 that fit.
            if (patterns.Count > 0)
            {
                asking.Log = patterns;
                var parts = (header(LogSeenHeader) ?? "").Split(':');
                // These int.TryParse calls use default styles, so a sign is accepted; LinesFor
                // raises a pointer below the window to its oldest line.
                if (parts.Length == 2 && int.TryParse(parts[0], out var s) && int.TryParse(parts[1], out var n))
                {
                    asking.LogSession = s;
                    asking.LogNext = n;
                }
            }

            // Only names that are valid file names.
            var modules = Split(header(ModuleHeader))
                .Where(m => m.Length <= MaxModuleLength && m.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                .Take(MaxModules)
                .ToList();
            // A name holding any character Path.GetInvalidFileNameChars lists, such as '/' or
            // '\\', is dropped before the cap is counted.
            if (modules.Count > 0) asking.Modules = modules;

            // The phone's "type/key name" for the profile its settings are about, adopted only
            // if the type is known and the name decodes.
            var profile = (header(ProfileHeader) ?? "").Split('/');
            // "steam/x" passes only if TryDecodeHexName("x") is non-null; "steam/x/y" splits into
            // 3 parts and is ignored.
            if (profile.Length == 2 &&
                (profile[0] == "local" || profile[0] == "steam") &&
                GameProfileScanner.TryDecodeHexName(profile[1]) != null)
            {
                asking.ProfileType = profile[0];
                asking.ProfileId = profile[1];
            }

            // Bad entries are dropped, then GroupBy keeps the first entry per name in header
            // order, so the 4 kept are distinct names.
            var files = Split(header(FilesHeader))
                .Select(ParseFile)
                .Where(f => f != null)
                .GroupBy(f => f.Name)
                .Select(g => g.First())
                .Take(MaxFiles)
                .ToList();
            if (files.Count > 0)
            {
                asking.Files = files;
                // Entries are "name:session:next"; unknown names or other shapes are skipped, a
                // later entry for the same name overwrites an earlier one, and unnamed files keep
                // 0 and 0.
                foreach (var fileSeen in Split(header(FilesSeenHeader)).Select(entry => entry.Split(':')))
                {
                    var file = fileSeen.Length == 3 ? files.FirstOrDefault(f => f.Name == fileSeen[0]) : null;
                    if (file != null && int.TryParse(fileSeen[1], out var fileSession) && int.TryParse(fileSeen[2], out var fileNext))
                    {
                        file.Session = fileSession;
                        file.Next = fileNext;
                    }
                }
            }

            // "42:7" gives EventsSession 42 and EventsSeq 7; anything with signs, spaces or a
            // third part is ignored.
            var events = (header(EventsSeenHeader) ?? "").Split(':');
            if (events.Length == 2 &&
                long.TryParse(events[0], NumberStyles.None, CultureInfo.InvariantCulture, out var eventsSession) &&
                uint.TryParse(events[1], NumberStyles.None, CultureInfo.InvariantCulture, out var eventsSeq))
            {
                asking.EventsSession = eventsSession;
                asking.EventsSeq = eventsSeq;
            }

            // Splitting into at most 2 parts leaves any further ':' in the recipe text.
            // "3:abc%20d" gives serial 3 and the 5 UTF-8 bytes of "abc d"; the 1 to 1024 byte
            // limit applies after decoding.
            var recipe = (header(InfotainmentRecipeHeader) ?? "").Split(new[] { ':' }, 2);
            if (recipe.Length == 2 &&
                uint.TryParse(recipe[0], NumberStyles.None, CultureInfo.InvariantCulture, out var recipeSerial) &&
                recipeSerial != 0)
            {
                var recipeBytes = Encoding.UTF8.GetBytes(Uri.UnescapeDataString(recipe[1]));
                if (recipeBytes.Length != 0 && recipeBytes.Length <= MaxInfotainmentRecipeLength)
                {
                    asking.InfotainmentRecipeSerial = recipeSerial;
                    asking.InfotainmentRecipe = recipeBytes;
                }
            }

            // "4:2" gives request 4 and target 2; "0:2" and "4:2:1" are ignored.
            var press = (header(InfotainmentPressHeader) ?? "").Split(':');
            if (press.Length == 2 &&
                uint.TryParse(press[0], NumberStyles.None, CultureInfo.InvariantCulture, out var pressRequest) &&
                pressRequest != 0 &&
                uint.TryParse(press[1], NumberStyles.None, CultureInfo.InvariantCulture, out var pressTarget))
            {
                asking.InfotainmentRequest = pressRequest;
                asking.InfotainmentTarget = pressTarget;
            }
            return asking;
        }

        // One file's worth: its name, its template, then the patterns for its lines.
        static FileAsk ParseFile(string entry)
        {
            var parts = entry.Split('|').Select(Uri.UnescapeDataString).ToList();
            if (parts.Count < 3 || parts.Count > 10 ||
                !FileNameRegex.IsMatch(parts[0]) ||
                parts[1].Length > MaxFileTemplateLength || !FileLines.IsTemplate(parts[1]) ||
                parts.Skip(2).Any(p => p.Length == 0 || p.Length > MaxLogPatternLength))
                return null;
            return new FileAsk { Name = parts[0], Template = parts[1], Patterns = parts.Skip(2).ToList() };
        }

        /// <summary>
        /// A null value yields no entries; " a, ,b " yields "a" and "b".
        /// </summary>
        static IEnumerable<string> Split(string value)
        {
            return (value ?? "").Split(',').Select(v => v.Trim()).Where(v => v.Length > 0);
        }
    }

    /// <summary>One of the files the phone asked for, and the regex for its lines.</summary>
    public class FileAsk
    {
        public string Name { get; set; }
        public string Template { get; set; }
        public List<string> Patterns { get; set; }
        /// <summary>
        /// Session and Next stay 0 unless Files-Seen named this file.
        /// </summary>
        public int Session { get; set; }
        public int Next { get; set; }
    }

    /// <summary>
    /// Watches what the game's log says: the lines matching the regexes the phone asks for stay
    /// in a window that any reader may page through. The number of distinct patterns is capped,
    /// and each match runs under a timeout, so a bad pattern only costs its own time budget.
    /// </summary>
    public static class GameLogFilter
    {
        /// <summary>
        /// Handed to each compiled Regex; a match running past it throws
        /// RegexMatchTimeoutException, which Add catches.
        /// </summary>
        static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(20);
        // How long a pattern survives without being asked about.
        static readonly TimeSpan AskLasts = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Guards Patterns, Refused, Lines, _session, _first and _rescan together.
        /// </summary>
        static readonly object Lock = new object();
        /// <summary>
        /// Pattern text to its compiled regex and the UTC time it was last asked for.
        /// </summary>
        static readonly Dictionary<string, Tuple<Regex, DateTime>> Patterns =
            new Dictionary<string, Tuple<Regex, DateTime>>();
        // A pattern that cannot be compiled is not compiled again on every ping that names it.
        static readonly HashSet<string> Refused = new HashSet<string>();
        /// <summary>
        /// Oldest first; Lines[i] has absolute index _first + i, which is what phones send back as
        /// their next position.
        /// </summary>
        static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Starts at a random value, so a pointer kept from another run most likely misses the
        /// session and the phone restarts at the window's oldest line.
        /// </summary>
        static int _session = new Random().Next(1, 1073741823);
        /// <summary>
        /// Absolute index of Lines[0]; grows as the window trims, back to 0 with each new session.
        /// </summary>
        static int _first;
        // A pattern has been added: the file is to be looked at again for the lines it has
        // already written.
        static bool _rescan;

        /// <summary>
        /// Shared by all phones; a new pattern beyond it is skipped, not queued, and is tried again
        /// on a later ping once others expire.
        /// </summary>
        const int MaxPatterns = 8;

        /// <summary>
        /// The phone asked about these lines: remember the patterns -- only those that compile,
        /// only as many as there is room for -- and forget those not asked about for a while.
        /// </summary>
        public static void Asked(AppRequest request)
        {
            // A request with no Log neither adds patterns nor runs the expiry below.
            if (request.Log == null) return;
            var now = DateTime.UtcNow;
            lock (Lock)
            {
                // What was already written stays in the window until it scrolls away.
                foreach (var stale in Patterns.Where(p => now - p.Value.Item2 >= AskLasts).Select(p => p.Key).ToList())
                    Patterns.Remove(stale);

                foreach (var pattern in request.Log)
                {
                    Tuple<Regex, DateTime> known;
                    if (Patterns.TryGetValue(pattern, out known))
                    {
                        // A known pattern keeps its compiled regex and only gets a fresh time.
                        Patterns[pattern] = new Tuple<Regex, DateTime>(known.Item1, now);
                        continue;
                    }
                    if (Patterns.Count >= MaxPatterns || Refused.Contains(pattern)) continue;
                    Regex compiled;
                    // Bad syntax makes the Regex constructor throw ArgumentException; the pattern
                    // is then refused and skipped on later pings.
                    try { compiled = new Regex(pattern, RegexOptions.CultureInvariant, MatchTimeout); }
                    catch (ArgumentException) { Refuse(pattern); continue; }
                    Patterns[pattern] = new Tuple<Regex, DateTime>(compiled, now);
                    // Lines written before this pattern existed were never matched against it, so
                    // the flag makes LinesFor report More and TakeRescan start over.
                    _rescan = true;
                }
            }
        }

        /// <summary>The window, answered for this phone: never past what it has, capped.</summary>
        public static LogV1 LinesFor(AppRequest request)
        {
            if (request.Log == null) return null;
            lock (Lock)
            {
                // With _session 500, _first 1000 and 300 lines, the window spans 1000 to 1299.
                // "500:1250" starts at 1250, "500:900" starts at 1000 because 900 was trimmed,
                // another session starts at 1000, and "500:9999" is clamped to 1300 and gets no
                // lines.
                int from = request.LogSession == _session ? Math.Max(request.LogNext, _first) : _first;
                from = Math.Min(from, _first + Lines.Count);
                var lines = Lines.Skip(from - _first).Take(MaxLinesPerReply).ToList();
                // More stays true while lines remain past Next, or while a rescan is pending that
                // will rebuild the window.
                return new LogV1 { Session = _session, Next = from + lines.Count, Lines = lines,
                                   More = _rescan || from + lines.Count < _first + Lines.Count };
            }
        }

        // The most lines any one reply may carry, however far behind the phone is.
        const int MaxLinesPerReply = 200;

        /// <summary>Is there a scan to make now, which no answer from the window will bring?</summary>
        public static bool TakeRescan()
        {
            lock (Lock)
            {
                // Consumes the flag and empties the window under the lock, so the caller's scan
                // refills a fresh session and phones holding the old session restart from its
                // start.
                if (!_rescan) return false;
                _rescan = false;
                NewSession();
                return true;
            }
        }

        /// <summary>
        /// Starts a new session but keeps the patterns and the refused set.
        /// </summary>
        public static void Reset() { lock (Lock) { NewSession(); } }

        // What we have nothing to say about: cleared rather than grown, so a value that can be
        // changed at will does not leak memory.
        const int MaxRefused = 64;

        static void NewSession()
        {
            // Bumping the number makes every phone's pointer miss, and lets Add spot a batch
            // matched under the old session.
            _session++;
            _first = 0;
            Lines.Clear();
        }

        static void Refuse(string pattern)
        {
            // At 64 the whole set is emptied, so patterns refused earlier may be compiled again
            // later.
            if (Refused.Count >= MaxRefused) Refused.Clear();
            Refused.Add(pattern);
        }

        // The most lines the window holds.
        const int MaxLines = 5000;

        /// <summary>
        /// What a watcher of a file found: the lines matching anything asked about.
        /// </summary>
        public static void Add(IEnumerable<string> lines)
        {
            // Patterns are copied under the lock and matched outside it, so a slow regex does not
            // hold up Asked or LinesFor.
            List<KeyValuePair<string, Tuple<Regex, DateTime>>> patterns;
            int session;
            lock (Lock)
            {
                // With no patterns the lines are dropped, not kept for later.
                if (Patterns.Count == 0) return;
                patterns = Patterns.ToList();
                session = _session;
            }

            var hits = new List<string>();
            var broken = new HashSet<string>();
            // The break keeps a line once, at its first matching pattern, so lines keep their
            // order and are never doubled.
            foreach (var line in lines)
                foreach (var pattern in patterns)
                {
                    // A pattern that timed out is skipped for the rest of this batch.
                    if (broken.Contains(pattern.Key)) continue;
                    try
                    {
                        if (!pattern.Value.Item1.IsMatch(line)) continue;
                        hits.Add(line);
                        break;
                    }
                    catch (RegexMatchTimeoutException) { broken.Add(pattern.Key); }
                }

            lock (Lock)
            {
                // Timed-out patterns are removed and refused even when the hits below are
                // discarded.
                foreach (var pattern in broken) { Patterns.Remove(pattern); Refuse(pattern); }
                // A new session while we were matching makes these lines stale.
                if (session != _session) return;
                Lines.AddRange(hits);
                if (Lines.Count > MaxLines)
                {
                    int cut = Lines.Count - MaxLines;
                    Lines.RemoveRange(0, cut);
                    _first += cut;
                }
            }
        }
    }
}
