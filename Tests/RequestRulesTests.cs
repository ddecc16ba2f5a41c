/*
 * Checks how ping headers are parsed and filtered: save paths, file templates, the whole header
 * set through AppRequest.From, and log patterns through GameLogFilter. Bad entries are dropped one
 * by one while the valid entries in the same header are kept.
 */
using System.Collections.Generic;
using System.Linq;
using Gallaren.Ets.Telemetry.Server.Data;
using NUnit.Framework;

namespace Tests
{
    // The rules a ping's headers pass through before the server reads anything.
    public class RequestRulesTests
    {
        [Test]
        public void SavePathsThatDoNotParseAreDroppedFromTheList()
        {
            // The list is split on ';'. Entries with spaces, with no unit before the dot, with
            // nothing after the last '>' or with '>' but no dot are dropped, leaving two.
            var paths = SavePath.ParseList("bank.money_account; bad path ;vehicle>x;economy.player>truck>odometer,fuel;.x;a.b>");

            Assert.That(paths.Select(p => p.Text), Is.EqualTo(new[] { "bank.money_account", "economy.player>truck>odometer,fuel" }));
            // In "economy.player>truck>odometer,fuel", the '>' segments before the last are steps,
            // and the last segment is split on commas into keys.
            Assert.That(paths[1].Steps, Is.EqualTo(new[] { "player", "truck" }));
            Assert.That(paths[1].Keys, Is.EqualTo(new[] { "odometer", "fuel" }));
            // Commas before a '>' make the whole path invalid.
            Assert.That(SavePath.Parse("a.b,c>d"), Is.Null);
        }

        [Test]
        public void FileTemplatesStayInsideTheGameFoldersAndItsLogs()
        {
            // A template has to start with a known placeholder followed by a separator and end in
            // .log, ignoring letter case. A bare placeholder, "..", an empty segment, another
            // extension or an absolute path are all refused.
            Assert.That(FileLines.IsTemplate("{gameDocuments}/logs/run_{gamePid}.log"));
            Assert.That(FileLines.IsTemplate("{temp}\\game.LOG"));
            Assert.That(FileLines.IsTemplate("{temp}"), Is.False);
            Assert.That(FileLines.IsTemplate("{temp}x.log"), Is.False);
            Assert.That(FileLines.IsTemplate("{gameDocuments}/../secret.log"), Is.False);
            Assert.That(FileLines.IsTemplate("{gameDocuments}/config.cfg"), Is.False);
            Assert.That(FileLines.IsTemplate("{gameDocuments}/a//b.log"), Is.False);
            Assert.That(FileLines.IsTemplate("/etc/x.log"), Is.False);
        }

        [Test]
        public void MalformedHeadersAreDroppedAndTheRestKept()
        {
            var headers = new Dictionary<string, string>
            {
                ["X-TSGPS-Profile"] = "local/zz",
                ["X-TSGPS-Files"] = "bad name|{temp}/a.log|x,ok|{temp}/../a.log|x,good|{temp}/a.log|x",
                ["X-TSGPS-Events-Seen"] = "42:-1",
                ["X-TSGPS-Quick-Save"] = "+5",
                ["X-TSGPS-Log"] = "a,%28b",
            };
            // The lookup returns null for any header that is not in the dictionary.
            var ask = AppRequest.From("d", name => headers.TryGetValue(name, out var v) ? v : null);

            // Each header is checked on its own: a non-hex profile, a negative events value and a
            // quick-save value with '+' become null. In the files header, "bad name" (it has a
            // space) and "ok" (its path has "..") are dropped, leaving "good".
            Assert.That(ask.ProfileId, Is.Null);
            Assert.That(ask.Files.Select(f => f.Name), Is.EqualTo(new[] { "good" }));
            Assert.That(ask.EventsSession, Is.Null);
            Assert.That(ask.QuickSave, Is.Null);
            // Log patterns are split on commas and URL-unescaped, so "%28b" becomes "(b".
            Assert.That(ask.Log, Is.EqualTo(new[] { "a", "(b" }));
        }

        [Test]
        public void LogPatternThatDoesNotCompileIsRefusedAndTheOthersMatch()
        {
            // "%28unclosed" unescapes to "(unclosed", which does not compile as a regex, while
            // "%5Eok" becomes "^ok".
            var ask = AppRequest.From("d", name => name == AppRequest.LogHeader ? "%28unclosed,%5Eok" : null);
            GameLogFilter.Asked(ask);
            // Asking with a new pattern set raises the rescan flag, which TakeRescan reports.
            Assert.That(GameLogFilter.TakeRescan());

            // Only "ok 1" matches the pattern that compiled; "(unclosed" is not matched, because
            // its pattern was refused.
            GameLogFilter.Add(new[] { "ok 1", "(unclosed", "no" });

            var lines = GameLogFilter.LinesFor(ask);
            Assert.That(lines.Lines, Is.EqualTo(new[] { "ok 1" }));
            Assert.That(lines.More, Is.False);
        }
    }
}
