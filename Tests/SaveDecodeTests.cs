/*
 * Builds small binary BSII saves byte by byte in _b, writes them to a temp file and reads them
 * through Decryptor.Decrypt and SaveReader with parsed save paths. The tests check the JSON values
 * read and the decode report: unknown field types, skipped bytes and spans, text saves passing
 * through and unknown headers refused. SetUp clears _b before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Gallaren.Ets.Telemetry.Server.Data;
using NUnit.Framework;
using SIIDecryptSharp;

namespace Tests
{
    public class SaveDecodeTests
    {
        readonly List<byte> _b = new List<byte>();
        [SetUp] public void Clear() => _b.Clear();
        /// <summary>
        /// Appends the value in the byte order of BitConverter.
        /// </summary>
        void U32(uint v) => _b.AddRange(BitConverter.GetBytes(v));
        /// <summary>
        /// A string is its UTF-8 byte count as a u32, followed by the bytes.
        /// </summary>
        void Str(string s) { U32((uint)Encoding.UTF8.GetByteCount(s)); _b.AddRange(Encoding.UTF8.GetBytes(s)); }
        void Token(string s)
        {
            ulong v = 0;
            // Packs the token in base 38, first character as the lowest digit, with each
            // character's index plus one so that 0 stays free. Example: "ab" gives 'b' = 12, then
            // 12 × 38 + 11 = 467.
            foreach (char c in s.Reverse()) v = v * 38 + (ulong)("0123456789abcdefghijklmnopqrstuvwxyz_".IndexOf(c) + 1);
            _b.AddRange(BitConverter.GetBytes(v));
        }
        /// <summary>
        /// An id is a one-byte part count followed by one token per part.
        /// </summary>
        void Id(params string[] parts) { _b.Add((byte)parts.Length); foreach (var p in parts) Token(p); }
        /// <summary>
        /// Writes a definition block: a zero u32, the byte 1, the structure id and name, a (type,
        /// name) pair per field, then a zero type that closes the list.
        /// </summary>
        void Def(uint id, string name, params (uint type, string field)[] fields)
        {
            U32(0); _b.Add(1); U32(id); Str(name);
            foreach (var f in fields) { U32(f.type); Str(f.field); }
            U32(0);
        }

        string Save()
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, _b.ToArray());
            return path;
        }

        /// <summary>
        /// Decrypts the file, then parses the resulting text for the given paths and returns the
        /// JSON on one line.
        /// </summary>
        static string Read(string path, string paths, out BSII_DecodeReport report)
        {
            var text = Decryptor.Decrypt(path, out report, true);
            using (var reader = new StreamReader(new MemoryStream(text)))
                return SaveReader.Read(reader, SavePath.ParseList(paths)).ToString(Newtonsoft.Json.Formatting.None);
        }

        [Test]
        public void BinarySaveIsReadThroughItsReferencesWithACleanReport()
        {
            _b.AddRange(Encoding.ASCII.GetBytes("BSII")); U32(2);
            Def(1, "economy", (1, "name"), (49, "money"), (57, "player"), (2, "tags"));
            Def(2, "player", (37, "xp"), (53, "online"));
            // An economy unit whose values follow its field order: a string, an 8-byte 123456, a
            // reference id to player "me", then a count of 2 and two strings for tags.
            U32(1); Id("company", "volatile"); Str("Talva"); _b.AddRange(BitConverter.GetBytes(123456L)); Id("player", "me");
            U32(2); Str("a"); Str("b c");
            // The player unit stores -5 as a u32 and online as the byte 1; the path economy.player
            // follows the reference to this unit.
            U32(2); Id("player", "me"); U32(unchecked((uint)-5)); _b.Add(1);

            var json = Read(Save(), "economy.name,money,tags;economy.player>xp,online", out var report);

            // String values keep their quotes inside the JSON string, while numbers and booleans
            // do not.
            Assert.That(json, Is.EqualTo("{\"economy.name,money,tags\":{\"name\":\"\\\"Talva\\\"\",\"money\":\"123456\",\"tags\":[\"\\\"a\\\"\",\"\\\"b c\\\"\"]},"
                + "\"economy.player>xp,online\":{\"xp\":\"-5\",\"online\":\"true\"}}"));
            Assert.That(report.Clean);
        }

        [Test]
        public void UnknownTypeIsReportedAndTheUnitsAroundItStillRead()
        {
            _b.AddRange(Encoding.ASCII.GetBytes("BSII")); U32(2);
            Def(3, "truck", (37, "odometer"), (71, "mystery"), (1, "plate"));
            // Each of six truck units carries a 4-byte value for the unknown type 71 between
            // odometer and plate; the output holds t0's values.
            for (int i = 0; i < 6; i++) { U32(3); Id("truck", "t" + i); U32((uint)(1000 + i)); U32(0xABCD); Str("P" + i); }

            var json = Read(Save(), "truck.odometer,plate", out var report);

            Assert.That(json, Is.EqualTo("{\"truck.odometer,plate\":{\"odometer\":\"1000\",\"plate\":\"\\\"P0\\\"\"}}"));
            Assert.That(report.Clean, Is.False);
            Assert.That(report.UnknownTypes.Single().Type, Is.EqualTo(71));
            Assert.That(report.UnknownTypes.Single().Field, Is.EqualTo("mystery"));
        }

        [Test]
        public void BlocksAfterAnUnreadableSpanOrAFieldlessDefinitionAreRead()
        {
            _b.AddRange(Encoding.ASCII.GetBytes("BSII")); U32(2);
            Def(2, "player", (37, "xp"), (53, "online"));
            // Five 0xFF bytes between blocks are skipped and counted in SkippedBytes, and the
            // player unit after them is still read.
            _b.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF });
            U32(2); Id("player", "me"); U32(7); _b.Add(1);
            Def(4, "marker");
            U32(4); Id("marker", "m");
            U32(2); Id("player", "you"); U32(8); _b.Add(1);

            Assert.That(Read(Save(), "player.xp", out var report), Is.EqualTo("{\"player.xp\":\"7\"}"));
            Assert.That(report.SkippedBytes, Is.EqualTo(5));

            _b.Clear(); _b.AddRange(Encoding.ASCII.GetBytes("BSII")); U32(2);
            Def(3, "truck", (71, "mystery"), (37, "odometer"));
            // Here the unknown type is followed by 8 zero bytes, and the report counts no skipped
            // spans.
            U32(3); Id("truck", "t0"); _b.AddRange(new byte[8]); U32(1000);
            Def(4, "marker");
            U32(4); Id("marker", "m");
            for (int i = 1; i < 4; i++) { U32(3); Id("truck", "t" + i); _b.AddRange(new byte[8]); U32((uint)(1000 + i)); }

            Assert.That(Read(Save(), "truck.odometer", out report), Is.EqualTo("{\"truck.odometer\":\"1000\"}"));
            Assert.That(report.SkippedSpans, Is.EqualTo(0));
        }

        [Test]
        public void TextSavePassesThroughAndOtherFormsAreRefused()
        {
            // A text save beginning "SiiNunit" passes through unchanged and gives a null report.
            _b.AddRange(Encoding.ASCII.GetBytes("SiiNunit\n{\nplayer : me {\n xp: 7\n}\n}\n"));
            Assert.That(Read(Save(), "player.xp", out var report), Is.EqualTo("{\"player.xp\":\"7\"}"));
            Assert.That(report, Is.Null);

            // An unknown 8-byte header makes Decrypt throw InvalidDataException.
            _b.Clear(); _b.AddRange(Encoding.ASCII.GetBytes("ZZZZ0000"));
            Assert.Throws<InvalidDataException>(() => Decryptor.Decrypt(Save(), out report, true));
        }
    }
}
