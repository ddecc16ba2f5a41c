/*
 * Keeps, for each file an app names, its template, the patterns still asked for and the lines
 * matched so far, all shared under one lock. Asked records each update's requests and expires
 * files and patterns not asked for within AskLasts. Poll reads each watched file outside the lock:
 * it resolves the template to a path, reads only the bytes past the saved offset and matches the
 * complete lines, then Commit stores the matches. LinesFor gives each app the lines after its own
 * position, which holds only while its session number equals the file's. Restart issues a new
 * number whenever a file must be read from its start.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using Gallaren.Ets.Telemetry.Server.Helpers;
using Microsoft.Win32.SafeHandles;

namespace Gallaren.Ets.Telemetry.Server.Data
{
	/// <summary>
	/// The log lines matching an app's patterns, sent with the next update
	/// whenever there are any.
	/// </summary>
	public static class FileLines
	{
		private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		// A template must start at one of these folders.
		private static readonly string[] Roots = { "{temp}", "{gameDocuments}" };

		/// <summary>
		/// One path segment: letters, digits, dot, underscore, space, hyphen or the pid
		/// placeholder, at least one of them, so the empty segment in "a//b.log" fails.
		/// </summary>
		private static readonly Regex SegmentRegex = new Regex(@"^(?:[A-Za-z0-9._ -]|\{gamePid\})+\z", RegexOptions.Compiled);

		/// <summary>
		/// Limit for one pattern on one line; going past it throws RegexMatchTimeoutException,
		/// which Read catches and Commit turns into a refusal.
		/// </summary>
		private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(20);

		/// <summary>
		/// How long an app keeps waiting for a file after last asking; one that stops
		/// asking is no longer waited for.
		/// </summary>
		private static readonly TimeSpan AskLasts = TimeSpan.FromSeconds(10);

		// Few enough that their files can be opened again, and their pattern
		// lists checked, every poll without dragging a stalled game along.
		private const int MaxFiles = 4;
		/// <summary>
		/// Each file keeps at most this many matched lines; older ones are dropped from the front
		/// and First rises by as many.
		/// </summary>
		private const int MaxPatterns = 8;
		/// <summary>
		/// Lines per file in one LinesFor reply; an app with more waiting gets More and asks again
		/// from Next.
		/// </summary>
		private const int MaxLines = 5000;
		/// <summary>
		/// At most this many new bytes are read from one file per poll; the rest waits for later
		/// polls and sets Unread.
		/// </summary>
		private const int MaxLinesPerReply = 200;
		/// <summary>
		/// Longer lines are skipped without being decoded; a partial line is kept to one byte more
		/// than this so that, once finished, it is still known to be too long.
		/// </summary>
		private const int MaxReadBytes = 1024 * 1024;
		private const int MaxLineBytes = 16 * 1024;

		/// <summary>The spec's placeholder: the game's process id.</summary>
		private const string PidPlaceholder = "{gamePid}";

		/// <summary>
		/// Checked without regard to case by both IsTemplate and Resolve.
		/// </summary>
		private const string Extension = ".log";

		/// <summary>
		/// Guards Files, Refused, _session and the Watched state shared with Asked and LinesFor;
		/// disk reads and matching run outside it.
		/// </summary>
		private static readonly object Lock = new object();
		/// <summary>
		/// Keyed by the app's name for a file; holds at most MaxFiles entries.
		/// </summary>
		private static readonly Dictionary<string, Watched> Files = new Dictionary<string, Watched>();

		/// <summary>Patterns that failed to match in time - kept out from then on.</summary>
		private static readonly HashSet<string> Refused = new HashSet<string>();

		/// <summary>
		/// Numbers a file's state apart: one that went away and came back - a new
		/// run, a rotated log - is not mistaken for the one read before. Each app's
		/// read position is itself kept against the session it was sent with.
		/// </summary>
		private static int _session = new Random().Next(1, int.MaxValue / 2);

		/// <summary>
		/// Whether a template is one the app may ask for: inside one of the game's
		/// own folders and only the game's own logs - files with the game's
		/// extension, in file names, without upward steps; whatever fails this is
		/// never opened.
		/// </summary>
		public static bool IsTemplate(string template)
		{
			var root = Roots.FirstOrDefault(r => template.StartsWith(r, StringComparison.Ordinal));
			// Root placeholders match case-sensitively and must be followed by a separator, so a
			// bare "{temp}" and "{temp}x.log" both fail.
			if (root == null || template.Length == root.Length || (template[root.Length] != '/' && template[root.Length] != '\\') || template.Contains(".."))
				return false;
			// Splits what follows the root; for example "{gameDocuments}/logs/run_{gamePid}.log"
			// gives "logs" and "run_{gamePid}.log", and each must match SegmentRegex.
			var segments = template.Substring(root.Length + 1).Split(new[] { '/', '\\' });
			return template.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) && segments.All(SegmentRegex.IsMatch);
		}

		/// <summary>A file's actual path - inside the game's folder, however the filesystem names it.</summary>
		public static string Resolve(string template, string game, int pid)
		{
			// Only the root is checked here; the prefix and extension tests below still keep the
			// result inside the root folder.
			var root = Roots.FirstOrDefault(r => template.StartsWith(r, StringComparison.Ordinal));
			// Without a positive pid the placeholder cannot be filled, so nothing resolves.
			if (root == null || pid <= 0)
				return null;
			var folder = root == "{temp}" ? Path.GetTempPath() : GameProfileScanner.GetDocumentsRoot(game);
			// Normalised to end in exactly one separator, so the prefix test below cannot pass for
			// a sibling folder such as "Temp2" beside "Temp".
			folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// For example "{temp}/game_{gamePid}.log" with pid 4321 becomes the temp folder plus
			// "game_4321.log"; GetFullPath folds any "." or ".." steps before the check.
			var path = Path.GetFullPath(folder + template.Substring(root.Length).TrimStart('/', '\\').Replace(PidPlaceholder, pid.ToString(CultureInfo.InvariantCulture)));
			return path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
				? path
				: null;
		}

		/// <summary>Remembers what an update asked for.</summary>
		public static void Asked(AppRequest request)
		{
			// An update that names no files leaves the watched set as it was.
			if (request.Files == null)
				return;
			var now = DateTime.UtcNow;
			lock (Lock)
			{
				// Expired entries are dropped first, so their slots count toward MaxFiles again
				// within this same call.
				DropStale(now);
				foreach (var ask in request.Files)
				{
					Watched file;
					if (!Files.TryGetValue(ask.Name, out file))
					{
						// A new name beyond MaxFiles is ignored, not queued; it is taken up by a
						// later update once a slot is free.
						if (Files.Count >= MaxFiles)
							continue;
						// A new entry gets its own session number, and Rescan starts true, so the
						// first poll reads the file from its start.
						Files[ask.Name] = file = new Watched { Template = ask.Template, Session = ++_session };
					}
					// Each ask keeps the file watched for another AskLasts.
					file.At = now;
					// A changed template may point at another file, so the next read discards the
					// matches so far.
					if (file.Template != ask.Template)
					{
						file.Template = ask.Template;
						file.Rescan = true;
					}
					// Patterns expire one at a time, each by when it was last named.
					foreach (var gone in file.Patterns.Where(p => now - p.Value.At >= AskLasts).Select(p => p.Key).ToList())
						file.Patterns.Remove(gone);
					foreach (var text in ask.Patterns)
					{
						// A known pattern only has its time renewed and keeps its compiled Regex;
						// a refused one is not compiled again.
						if (file.Patterns.TryGetValue(text, out var known))
							file.Patterns[text] = (known.Regex, now);
						else if (file.Patterns.Count < MaxPatterns && !Refused.Contains(text))
						{
							try
							{
								// A new pattern forces a rescan so that earlier lines are matched
								// against it too; one that does not compile throws
								// ArgumentException and is refused.
								file.Patterns[text] = (new Regex(text, RegexOptions.CultureInvariant, MatchTimeout), now);
								file.Rescan = true;
							}
							catch (ArgumentException) { Refuse(text); }
						}
					}
				}
			}
		}

		/// <summary>
		/// What each asked-for file last read has to tell - its lines, where they continue, and whether it could.
		/// </summary>
		public static Dictionary<string, FileLinesV1> LinesFor(AppRequest request)
		{
			// Null when the update names no files; a name that is not being watched is left out of
			// the result.
			if (request.Files == null)
				return null;
			var lines = new Dictionary<string, FileLinesV1>();
			lock (Lock)
			{
				foreach (var ask in request.Files)
				{
					if (!Files.TryGetValue(ask.Name, out var file))
						continue;
					// An app's position only counts within the current session; otherwise it starts at the oldest line kept.
					var next = Math.Max(ask.Session == file.Session ? ask.Next : file.First, file.First);
					// Clamped to one past the last kept line: with First 100 and 50 lines, an ask
					// for 400 becomes 150 and the reply is empty.
					next = Math.Min(next, file.First + file.Lines.Count);
					// With First 100, 50 lines and Next 120 in the same session, this skips 20 and
					// returns the 30 lines numbered 120 to 149, with Next 150.
					var reply = file.Lines.Skip(next - file.First).Take(MaxLinesPerReply).ToList();
					lines[ask.Name] = new FileLinesV1
					{
						Session = file.Session,
						Next = next + reply.Count,
						Lines = reply,
						// More to come - new lines, or older ones still kept.
						More = file.Rescan || file.Unread || (next + reply.Count < file.First + file.Lines.Count),
						Exists = file.Exists,
					};
				}
			}
			return lines;
		}

		// With none asked for, nothing is watched.
		public static void Reset()
		{
			lock (Lock)
				Files.Clear();
		}

		/// <summary>Opens each watched file that grew and sifts the new lines - once per poll.</summary>
		public static void Poll(string game, int pid)
		{
			// The entries are copied under the lock and read without it, so Asked and LinesFor can
			// go on during disk reads.
			List<KeyValuePair<string, Watched>> watched;
			lock (Lock)
			{
				DropStale(DateTime.UtcNow);
				watched = Files.ToList();
			}
			foreach (var pair in watched)
			{
				// A failure on one file does not stop the others.
				try { Read(pair.Value, game, pid); }
				catch (Exception error)
				{
					// Gone again by now is fine - another attempt next poll.
					lock (Lock) { pair.Value.Unread = false; }
					Log.Debug("[" + game + "] File " + pair.Key + " read failed", error);
				}
			}
		}

		/// <summary>
		/// Reads one file's new bytes and matches its complete lines; Rescan, a different path or
		/// file identity, or a file shorter than the offset restarts it from the beginning.
		/// </summary>
		private static void Read(Watched file, string game, int pid)
		{
			string template;
			List<KeyValuePair<string, Regex>> patterns;
			lock (Lock)
			{
				template = file.Template;
				// The patterns are copied so that matching can run outside the lock while Asked
				// adds or drops patterns.
				patterns = file.Patterns.Select(p => new KeyValuePair<string, Regex>(p.Key, p.Value.Regex)).ToList();
				if (file.Rescan)
				{
					file.Rescan = false;
					// Changed patterns or template: the file is read again from its start.
					Restart(file);
				}
			}
			// Resolved on every poll, so a new pid turns the same template into a different path.
			var path = Resolve(template, game, pid);
			if (path == null || !File.Exists(path))
			{
				// One already being read - gone or turned elsewhere again by now: it is read again from the start.
				if (file.Id != null)
					lock (Lock) { Restart(file); }
				// Reported as absent with no new lines and Unread false, so More does not stay set
				// for it.
				Commit(file, false, false, new List<string>(), new HashSet<string>());
				return;
			}
			var pending = new List<string>();
			bool unread;
			// Sharing read, write and delete access lets the game go on writing, renaming or
			// deleting the log while it is open here.
			using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			{
				// The identity comes from the open handle, so a file swapped in under the same
				// name is told apart.
				var id = FileId(stream.SafeFileHandle);
				if (file.Id != null && (file.Path != path || file.Id != id || stream.Length < file.Offset))
					lock (Lock) { Restart(file); }
				file.Path = path;
				file.Id = id;
				// True when the block starts at the file's first byte: nothing has been read yet,
				// or every byte read so far is still held as the remainder because no newline has
				// appeared.
				var fresh = file.Offset == file.Remainder.Length;
				stream.Seek(file.Offset, SeekOrigin.Begin);
				// The saved partial line comes first, then up to MaxReadBytes new bytes; a 10-byte
				// remainder at offset 500 of a 2,000-byte file gives a 1,510-byte block.
				var block = new byte[file.Remainder.Length + (int)Math.Min(stream.Length - file.Offset, MaxReadBytes)];
				Array.Copy(file.Remainder, block, file.Remainder.Length);
				var filled = file.Remainder.Length;
				int read;
				// Read may return fewer bytes than asked for, so it loops until the block is full
				// or the stream ends.
				while (filled < block.Length && (read = stream.Read(block, filled, block.Length - filled)) > 0)
					filled += read;
				// Only the newly read bytes are added, since the old remainder was counted before;
				// in the example the offset becomes 2,000.
				file.Offset += filled - file.Remainder.Length;
				// Set when MaxReadBytes left bytes behind or the file grew meanwhile, so the reply
				// reports More.
				unread = stream.Length > file.Offset;
				// Trimmed to what was actually read, in case the file shrank after its length was
				// taken.
				Array.Resize(ref block, filled);
				// What follows the last full line waits for the one after.
				var lastLine = Array.LastIndexOf(block, (byte)'\n') + 1;
				// The tail after the last newline is carried into the next read, at most
				// MaxLineBytes + 1 bytes; with no newline in the block, the whole block is
				// carried.
				file.Remainder = new byte[Math.Min(filled - lastLine, MaxLineBytes + 1)];
				Array.Copy(block, lastLine, file.Remainder, 0, file.Remainder.Length);
				// The file's own beginning may open with a UTF-8 byte-order mark - dropped.
				var begins = fresh && lastLine >= 3 && block[0] == 0xEF && block[1] == 0xBB && block[2] == 0xBF ? 3 : 0;
				while (begins < lastLine)
				{
					// A newline is always found here, because lastLine sits just after the last
					// newline in the block.
					var end = Array.IndexOf(block, (byte)'\n', begins, lastLine - begins);
					// A line over MaxLineBytes is skipped; a trailing carriage return is dropped,
					// so CRLF and LF logs match alike.
					if (end - begins <= MaxLineBytes)
						pending.Add(Encoding.UTF8.GetString(block, begins, end - begins).TrimEnd('\r'));
					begins = end + 1;
				}
			}
			var matched = new List<string>();
			var slow = new HashSet<string>();
			// Lines stay in file order, and each is kept at most once, on the first pattern that
			// matches it.
			foreach (var line in pending)
			{
				foreach (var entry in patterns)
				{
					// A pattern that timed out once is skipped for the rest of this read.
					if (slow.Contains(entry.Key))
						continue;
					try
					{
						if (!entry.Value.IsMatch(line))
							continue;
						matched.Add(line);
						break;
					}
					catch (RegexMatchTimeoutException) { slow.Add(entry.Key); }
				}
			}
			Commit(file, true, unread, matched, slow);
		}

		/// <summary>
		/// Stores one read's outcome under the lock: slow patterns are removed and refused, the
		/// existence and unread flags are set and the matches are appended.
		/// </summary>
		private static void Commit(Watched file, bool exists, bool unread, List<string> matched, HashSet<string> slow)
		{
			lock (Lock)
			{
				// Too slow to keep: dropped, and refused from then on.
				foreach (var text in slow)
				{
					file.Patterns.Remove(text);
					Refuse(text);
				}
				file.Exists = exists;
				file.Unread = unread;
				file.Lines.AddRange(matched);
				// Dropping from the front while raising First keeps every position an app holds
				// pointing at the same line; 5,030 lines drop 30 and First goes from 0 to 30.
				if (file.Lines.Count > MaxLines)
				{
					var dropped = file.Lines.Count - MaxLines;
					file.Lines.RemoveRange(0, dropped);
					file.First += dropped;
				}
			}
		}

		/// <summary>Drops the read position for a new session - the file is read again from its start.</summary>
		private static void Restart(Watched file)
		{
			// A fresh session number voids every app's saved position, so LinesFor starts them at
			// First, which is now 0.
			file.Session = ++_session;
			file.First = 0;
			file.Lines.Clear();
			// Keeps More true until the file has been read again.
			file.Unread = true;
			file.Rewind();
		}

		private static void DropStale(DateTime now)
		{
			// Copied to a list first, because the dictionary cannot change while it is being
			// enumerated.
			foreach (var name in Files.Where(f => now - f.Value.At >= AskLasts).Select(f => f.Key).ToList())
				Files.Remove(name);
		}

		private static void Refuse(string pattern)
		{
			// The refusal set is emptied all at once at 64 entries, after which any pattern that
			// was in it may be tried again.
			if (Refused.Count >= 64)
				Refused.Clear();
			Refused.Add(pattern);
		}

		/// <summary>Numbers the file the handle is on - one replaced by writing again gets a new one, however alike they are from outside.</summary>
		private static string FileId(SafeFileHandle handle)
		{
			// A failure throws IOException carrying the Win32 error as an HRESULT, which Poll
			// catches and logs.
			if (!GetFileInformationByHandle(handle, out var information))
				throw new IOException("GetFileInformationByHandle failed", Marshal.GetHRForLastWin32Error());
			// The volume serial number plus the two halves of the file index name one file on one
			// volume.
			return information.VolumeSerialNumber + ":" + information.FileIndexHigh + ":" + information.FileIndexLow;
		}

		/// <summary>
		/// SetLastError lets Marshal read the Win32 error after a failed call.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);

		/// <summary>
		/// The field order and sizes follow Win32's BY_HANDLE_FILE_INFORMATION, which the call
		/// fills in place; reordering them would put wrong numbers in the file index.
		/// </summary>
		private struct FileInformation
		{
			public uint FileAttributes;
			public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
			public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
			public uint VolumeSerialNumber;
			public uint FileSizeHigh;
			public uint FileSizeLow;
			public uint NumberOfLinks;
			public uint FileIndexHigh;
			public uint FileIndexLow;
		}

		private class Watched
		{
			public string Template;
			/// <summary>
			/// The last time any update asked for this file; DropStale removes the file AskLasts
			/// after this.
			/// </summary>
			public DateTime At;
			public int Session;
			/// <summary>
			/// The position of Lines[0] among all lines matched since the last restart.
			/// </summary>
			public int First;
			/// <summary>
			/// Maps each pattern's text to its compiled Regex and the time it was last asked for.
			/// </summary>
			public readonly Dictionary<string, (Regex Regex, DateTime At)> Patterns = new Dictionary<string, (Regex Regex, DateTime At)>();
			/// <summary>
			/// Asks the next Read to start over from the file's beginning.
			/// </summary>
			public bool Rescan = true;
			public bool Exists;
			/// <summary>
			/// Whether the file held more bytes than the last read took.
			/// </summary>
			public bool Unread;
			public readonly List<string> Lines = new List<string>();
			public string Path;
			public string Id;
			/// <summary>
			/// Bytes of the file read so far, including those now held in Remainder.
			/// </summary>
			public long Offset;
			/// <summary>
			/// Bytes after the last newline read so far, waiting for the rest of their line.
			/// </summary>
			public byte[] Remainder = new byte[0];

			/// <summary>The file seen nothing of - read again from its start.</summary>
			public void Rewind()
			{
				// Only the reading position is reset here; Restart also clears the session and the
				// lines.
				Path = null;
				Id = null;
				Offset = 0;
				Remainder = new byte[0];
			}
		}
	}
}
