/*
 * Decodes a binary save into laid-out blocks. The constructor builds a per-type shape table from
 * the fixed widths and collects struct definitions by trying every offset. Read then runs passes
 * of ReadPass, which reads blocks in sequence with ReadBlock. When a member's type has no width
 * yet, ReadPass hands the block to TryInfer, which settles it from the blocks that follow; spans
 * nothing reads go to Resync and are counted. Widths inferred in one pass stay in shapes for the
 * next, and Report lists each type outside the fixed table with how it ended up being read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SIIDecryptSharp
{
    /// <summary>
    /// Decodes a binary save from its shape rather than from its bytes.
    /// Every block starts with its struct id, so a type whose width is not
    /// known can be read several ways at once, where each way puts the next
    /// block somewhere else and the rest of the file bears out whichever one
    /// is right. Spans that no reading explains are skipped and counted.
    /// </summary>
    internal class BSII_Layout
    {
        #region Shapes

        // Scalar shapes. An array of a shape is that shape plus Array.
        const int Str = 100, Id = 101, Array = 1000;
        /// <summary>
        /// Hyp.Get returns this for any family it does not hold, so a family that has not been
        /// narrowed may still be any of the sixteen scalars.
        /// </summary>
        const int AllScalars = 65535;   // one bit per entry of Scalars

        /// <summary>
        /// Bit i of a mask stands for Scalars[i], so a single-bit mask maps back through Log2: bit
        /// 1&lt;&lt;2 means 4 bytes. Str and Id are 100 and 101, below Array, so they count as
        /// scalars too.
        /// </summary>
        static readonly int[] Scalars = { 1, 2, 4, 8, 12, 16, 20, 24, 28, 32, 36, 40, 48, 64, Str, Id };

        // Shapes of the types whose widths are known.
        static readonly Dictionary<uint, int> Known = new Dictionary<uint, int>
        {
            { 1, Str }, { 2, Array+Str },
            { 3, 8 }, { 4, Array+8 },
            { 5, 4 }, { 6, Array+4 },
            { 7, 8 }, { 8, Array+8 },
            { 9, 12 }, { 10, Array+12 },
            { 17, 12 }, { 18, Array+12 },
            { 23, 16 }, { 24, Array+16 },
            { 25, 32 }, { 26, Array+32 },
            { 37, 4 }, { 38, Array+4 },
            { 39, 4 }, { 40, Array+4 },
            { 41, 2 }, { 42, Array+2 },
            { 43, 2 }, { 44, Array+2 },
            { 47, 4 }, 
            { 49, 8 }, { 50, Array+8 },
            { 51, 8 }, { 52, Array+8 },
            { 53, 1 }, { 54, Array+1 },   // bool
            { 55, 4 },
            { 57, Id }, { 58, Array+Id },
            { 59, Id }, { 60, Array+Id },
            { 61, Id }, { 62, Array+Id },
            { 65, 8 },
        };

        // Fills the per-type table from the known shapes; an even type whose
        // odd sibling is a scalar is read as an array of it.
        void Resolve()
        {
            // All 256 entries are rewritten on each call, so this must run again whenever shapes
            // changes; 0 marks a type with no shape yet. If shapes holds 41 as 2 but not 42, then
            // 42 becomes Array+2, while an even type whose odd sibling is itself an array stays 0.
            for (uint t = 0; t < 256; t++)
            {
                int shape;
                if (shapes.TryGetValue(t, out shape)) resolved[t] = shape;
                else if ((t & 1) == 0 && t > 0 && shapes.TryGetValue(t - 1, out shape) && shape < Array)
                    resolved[t] = Array + shape;
                else resolved[t] = 0;
            }
        }

        // A type and its array share one family, named by the odd type.
        static uint Family(uint t) { return (t - 1) | 1; }

        /// <summary>
        /// Even types are the array members of a family, so a scalar guessed for the family becomes
        /// Array plus that scalar for them: type 70 with scalar 8 gives 1008.
        /// </summary>
        static int ShapeFor(uint t, int scalar) { return (t & 1) == 0 ? Array + scalar : scalar; }

        /// <summary>
        /// Returns the position of the highest set bit; for the single-bit masks it is given, 8
        /// (binary 1000) gives 3, an index into Scalars.
        /// </summary>
        static int Log2(int bit)
        {
            int n = 0;
            while ((bit >>= 1) != 0) n++;
            return n;
        }

        /// <summary>
        /// Array is only ever added once on top of a scalar, so the recursion goes one level deep:
        /// 1100 reads "array of string", 1012 "array of 12 bytes".
        /// </summary>
        static string Describe(int shape)
        {
            if (shape >= Array) return "array of " + Describe(shape - Array);
            if (shape == Id) return "id";
            if (shape == Str) return "string";
            return shape + " bytes";
        }

        #endregion
        #region Measuring

        // Byte counts by shape and type. Bool and token arrays are checked
        // element by element, and strings other than types 1 and 2 must be
        // valid UTF-8.

        static bool IsBool(uint t) { return t == 53 || t == 54; }

        static bool IsToken(uint t) { return t == 3 || t == 4; }

        /// <summary>Exclusive end offset of the structure starting at o, or -1 if it cannot be one.</summary>
        static int Measure(byte[] b, int o, int shape, uint t)
        {
            if (o < 0) return -1;
            if (shape >= Array)
            {
                // Arrays begin with a 32-bit element count, held as a long so that count times
                // width cannot overflow.
                if (o > b.Length - 4) return -1;
                long c = BitConverter.ToUInt32(b, o); o += 4;
                int w = shape - Array;
                if (w < Str)
                {
                    // The whole run of fixed-width elements must fit in what is left: count 3 of
                    // width 4 ends 16 bytes after o. Only bool and token arrays pay for a check on
                    // each element.
                    if (c * w > b.Length - o) return -1;
                    if (IsBool(t) || IsToken(t))
                        for (int i = 0; i < c; i++) if (Measure(b, o + i * w, w, t) < 0) return -1;
                    return o + (int)(c * w);
                }
                // Strings and ids take at least one byte each, so a count larger than the bytes
                // left cannot fit. A failing element sets o to -1, which ends the loop and is
                // returned.
                if (c > b.Length - o) return -1;
                for (long i = 0; i < c && o >= 0; i++) o = Measure(b, o, w, t);
                return o;
            }
            if (shape == Str) return MeasureString(b, o, t != 1 && t != 2);
            if (shape == Id) return MeasureId(b, o);
            // A fixed scalar's width is its byte count. A bool byte must be 0 or 1, and a token's
            // 8 bytes must pass TokenOk.
            if (o > b.Length - shape) return -1;
            if (IsBool(t) && b[o] > 1) return -1;
            if (IsToken(t) && !TokenOk(BitConverter.ToUInt64(b, o))) return -1;
            return o + shape;
        }

        /// <summary>
        /// A 32-bit byte length followed by that many bytes, with no terminator, so the end is o +
        /// 4 + length. A length past the buffer fails before any byte is checked.
        /// </summary>
        static int MeasureString(byte[] b, int o, bool checkUtf8)
        {
            if (o > b.Length - 4) return -1;
            long n = BitConverter.ToUInt32(b, o); o += 4;
            if (n > b.Length - o) return -1;
            if (checkUtf8 && !Utf8Ok(b, o, (int)n)) return -1;
            return o + (int)n;
        }

        /// <summary>
        /// An id is a count byte and that many 8-byte tokens, or 0xFF and one unchecked 8-byte
        /// value. Count 0 gives a 1-byte id, count 2 gives 17 bytes, and counts above 12 are
        /// refused.
        /// </summary>
        static int MeasureId(byte[] b, int o)
        {
            if (o >= b.Length) return -1;
            int n = b[o++];
            if (n == 0xFF)
            {
                if (o > b.Length - 8) return -1;
                return o + 8;
            }
            if (n > 12 || n * 8 > b.Length - o) return -1;
            for (int i = 0; i < n; i++)
                if (!TokenOk(BitConverter.ToUInt64(b, o + 8 * i))) return -1;
            return o + 8 * n;
        }

        /// <summary>
        /// Zero passes, since the loop never runs; 38 fails because its lowest base-38 digit is 0;
        /// 39 passes, with digits 1 and 1.
        /// </summary>
        static bool TokenOk(ulong v)            // base-38 digits, none of them zero
        { for (; v != 0; v /= 38) if (v % 38 == 0) return false; return true; }

        static bool Utf8Ok(byte[] b, int o, int n) // no overlongs, surrogates or code points past U+10FFFF
        {
            int end = o + n;
            while (o < end)
            {
                int x = b[o++];
                if (x < 0x80) continue;
                // The lead byte sets how many continuation bytes follow. C0, C1, F5 to FF and
                // continuation bytes standing as leads all give 0 and fail.
                int more = x >= 0xC2 && x <= 0xDF ? 1
                         : x >= 0xE0 && x <= 0xEF ? 2
                         : x >= 0xF0 && x <= 0xF4 ? 3 : 0;
                if (more == 0 || end - o < more) return false;
                int y = b[o];
                // Only the first continuation byte is narrowed: at least A0 after E0, at most 9F
                // after ED, at least 90 after F0, at most 8F after F4.
                if (x == 0xE0 && y < 0xA0 || x == 0xED && y > 0x9F ||
                    x == 0xF0 && y < 0x90 || x == 0xF4 && y > 0x8F) return false;
                for (int i = 0; i < more; i++) if ((b[o + i] & 0xC0) != 0x80) return false;
                o += more;
            }
            return true;
        }

        // Names are 1 to 255 printable ASCII characters.
        static int ReadName(byte[] b, int o, out string name)
        {
            name = null;
            if (o > b.Length - 4) return -1;
            long n = BitConverter.ToUInt32(b, o); o += 4;
            if (n == 0 || n > 255 || n > b.Length - o) return -1;
            // Bytes 33 to 126 leave out space and control characters. On failure, name stays null
            // and -1 is returned.
            for (int i = 0; i < n; i++)
                if (b[o + i] < 33 || b[o + i] > 126) return -1;
            name = Encoding.ASCII.GetString(b, o, (int)n);
            return o + (int)n;
        }

        #endregion
        #region Definitions

        /// <summary>
        /// Reads a struct definition after its zero id. A zero flag ends the
        /// definitions and yields no def; otherwise the id, the name and the
        /// typed fields follow until a zero type.
        /// </summary>
        static int ReadDef(byte[] b, int o, out BSII_StructDef def)
        {
            def = null;
            if (o >= b.Length) return -1;
            // o points at the flag byte just past the zero id.
            int flag = b[o++];
            if (flag == 0) return o;
            if (flag != 1 || o > b.Length - 4) return -1;
            uint id = BitConverter.ToUInt32(b, o);
            string name;
            o = ReadName(b, o + 4, out name);
            var types = new List<uint>();
            var names = new List<string>();
            var ordinals = new List<Dictionary<uint, string>>();
            while (o >= 0)
            {
                if (o > b.Length - 4) return -1;
                // Each field is a 32-bit type and a name. Types above 255 are refused, as resolved
                // has only 256 entries.
                uint t = BitConverter.ToUInt32(b, o); o += 4;
                if (t == 0) break;
                if (t > 255) return -1;
                string field;
                o = ReadName(b, o, out field);
                Dictionary<uint, string> list = null;
                // Only type 55 carries an ordinal list; other fields store null in its place.
                if (t == 55 && o >= 0) o = ReadOrdinals(b, o, out list);
                types.Add(t);
                names.Add(field);
                ordinals.Add(list);
            }
            // A failed name or ordinal list sets o to -1, which ends the loop above; the
            // half-built lists are dropped here.
            if (o < 0) return -1;
            def = new BSII_StructDef
            {
                Id = id,
                Name = name,
                Types = types.ToArray(),
                Names = names.ToArray(),
                Ordinals = ordinals.ToArray()
            };
            return o;
        }

        static int ReadOrdinals(byte[] b, int o, out Dictionary<uint, string> list)
        {
            // list is a fresh dictionary even when -1 is returned. More than 100000 entries are
            // refused outright.
            list = new Dictionary<uint, string>();
            if (o > b.Length - 4) return -1;
            uint count = BitConverter.ToUInt32(b, o); o += 4;
            if (count > 100000) return -1;
            for (uint i = 0; i < count; i++)
            {
                if (o > b.Length - 4) return -1;
                uint key = BitConverter.ToUInt32(b, o);
                int s = o + 4;
                o = MeasureString(b, s, false);
                if (o < 0) return -1;
                // Each string is decoded as UTF-8 without the validity check, and a repeated key
                // keeps its last string.
                list[key] = Encoding.UTF8.GetString(b, s + 4, o - s - 4);
            }
            return o;
        }

        // Collects every definition found anywhere in the file, first one per id.
        static Dictionary<uint, BSII_StructDef> Prescan(byte[] b)
        {
            var defs = new Dictionary<uint, BSII_StructDef>();
            // Trying every offset from 8 finds definitions even inside spans the sequential pass
            // later skips. A candidate needs four zero bytes (the zero id) and then a flag of 1.
            // Definitions with no fields are not kept, and a later definition whose id is already
            // held is ignored.
            for (int o = 8; o <= b.Length - 5; o++)
            {
                BSII_StructDef def;
                if (b[o + 4] == 1 && b[o] == 0 && b[o + 1] == 0 && b[o + 2] == 0 && b[o + 3] == 0
                    && ReadDef(b, o + 4, out def) >= 0 && def.Types.Length != 0 && !defs.ContainsKey(def.Id))
                    defs[def.Id] = def;
            }
            return defs;
        }

        #endregion
        #region The decoder

        /// <summary>
        /// One way a block can be read: where it ends, the hypothesis that reading needs, and each
        /// member's start offset when asked for.
        /// </summary>
        sealed class Reading { public int End; public Hyp H; public int[] Offsets; }

        // Past this many readings at once the scan gives up on a block and
        // leaves it to Resync.
        const int MaxReadings = 256;
        const int ChainBlocks = 4;
        /// <summary>
        /// Sentinel ends from ReadBlock: Bad when nothing fits, Unknown when a member's type has no
        /// shape yet and inference may help.
        /// </summary>
        const int Bad = -1, Unknown = -2;
        /// <summary>
        /// Thrown by Walk when one member leaves more than MaxReadings states; callers catch it and
        /// give up on that block or path.
        /// </summary>
        sealed class TooManyReadings : Exception { }

        // A run of readings strung into a chain, newest first.
        sealed class Path { public int Offset; public Hyp H; public Path Prev; }

        // A hypothesis: a mask of plausible scalars for each family, sparse,
        // in place of every assignment of them. Immutable, so the scan's sets
        // compare and hash by value.
        sealed class Hyp : IEquatable<Hyp>
        {
            /// <summary>
            /// Holds no family, so Get returns AllScalars for each family: nothing has been
            /// narrowed.
            /// </summary>
            public static readonly Hyp Empty = new Hyp(new uint[0], new int[0]);
            readonly uint[] families;   // sorted; only families still unresolved
            readonly int[] masks;       // bits over Scalars

            Hyp(uint[] families, int[] masks) { this.families = families; this.masks = masks; }

            public IEnumerable<uint> Families { get { return families; } }
            public int Get(uint f) { int i = System.Array.BinarySearch(families, f); return i < 0 ? AllScalars : masks[i]; }

            /// <summary>
            /// Returns a new Hyp and leaves this one unchanged. A held family gets a cloned mask
            /// array. A new family is inserted where the complement of BinarySearch points, which
            /// keeps families sorted so Equals can compare the arrays in order.
            /// </summary>
            public Hyp With(uint f, int mask)
            {
                int i = System.Array.BinarySearch(families, f);
                if (i >= 0) { var m = (int[])masks.Clone(); m[i] = mask; return new Hyp(families, m); }
                i = ~i;
                var fs = new uint[families.Length + 1];
                var ms = new int[masks.Length + 1];
                System.Array.Copy(families, fs, i); System.Array.Copy(masks, ms, i);
                fs[i] = f; ms[i] = mask;
                System.Array.Copy(families, i, fs, i + 1, families.Length - i);
                System.Array.Copy(masks, i, ms, i + 1, masks.Length - i);
                return new Hyp(fs, ms);
            }

            /// <summary>
            /// Used once a family is resolved, so the hypothesis stops carrying it; returns this
            /// same instance when the family is absent.
            /// </summary>
            public Hyp Without(uint f)
            {
                int i = System.Array.BinarySearch(families, f);
                return i < 0 ? this
                    : new Hyp(families.Where((x, j) => j != i).ToArray(), masks.Where((x, j) => j != i).ToArray());
            }

            public bool Equals(Hyp other)
            {
                return other != null && families.SequenceEqual(other.families) && masks.SequenceEqual(other.masks);
            }
            public override bool Equals(object obj) { return Equals(obj as Hyp); }
            /// <summary>
            /// Combines each family with its mask in order, matching Equals, so equal hypotheses
            /// merge as keys in the scan's dictionaries and sets.
            /// </summary>
            public override int GetHashCode()
            {
                int h = 17;
                for (int i = 0; i < families.Length; i++) h = h * 31 + (int)families[i] * 65599 + masks[i];
                return h;
            }
        }

        /// <summary>
        /// End is a position, Bad or Unknown. Block is set for a data block, NewDef for a
        /// definition, and neither for the end-of-definitions marker.
        /// </summary>
        struct BlockRead
        {
            public int End;
            public BSII_LaidOutBlock Block;
            public BSII_StructDef NewDef;
        }

        readonly byte[] b;
        /// <summary>
        /// Hypotheses still alive after the blocks inferred so far in this pass; it starts as the
        /// empty one and is narrowed by TryInfer.
        /// </summary>
        List<Hyp> alts = new List<Hyp> { Hyp.Empty };
        /// <summary>
        /// Never cleared, so across passes each id's sequentially read definition replaces the
        /// prescanned one at most once.
        /// </summary>
        readonly HashSet<uint> confirmed = new HashSet<uint>();
        /// <summary>
        /// Shape per type byte, rebuilt by Resolve from shapes; 0 means no shape yet.
        /// </summary>
        readonly int[] resolved = new int[256];
        int skippedBytes, skippedSpans;
        /// <summary>
        /// Set when the surviving readings of an inferred block disagree on where a member starts.
        /// </summary>
        bool partial;

        /// <summary>
        /// A copy of Known, so Known itself keeps only the fixed types; TryInfer adds one scalar
        /// for each family it resolves.
        /// </summary>
        readonly Dictionary<uint, int> shapes;
        readonly Dictionary<uint, BSII_StructDef> defs;

        public readonly List<BSII_LaidOutBlock> Blocks = new List<BSII_LaidOutBlock>();
        public readonly List<string> Notes = new List<string>();

        public BSII_Layout(byte[] bytes, uint version)
        {
            b = bytes;
            shapes = new Dictionary<uint, int>(Known);
            // In version 1, types 25 and 26 are read 24 bytes wide instead of 32.
            if (version == 1) { shapes[25] = 24; shapes[26] = Array + 24; }
            Resolve();
            defs = Prescan(bytes);
        }

        /// <summary>
        /// Decodes the file, starting over while a pass still skips or leaves
        /// offsets undecided and has resolved more types than the one before.
        /// </summary>
        public void Read()
        {
            int known;
            do
            {
                // shapes outlives the passes, so each pass starts with every family resolved
                // before it, while blocks, hypotheses and the partial flag are reset. Passes stop
                // once one skips nothing and decides every offset, or once a pass adds no entry to
                // shapes.
                known = shapes.Count;
                Blocks.Clear();
                alts = new List<Hyp> { Hyp.Empty };
                partial = false;
                ReadPass(out skippedBytes, out skippedSpans);
                if (skippedSpans <= 0 && !partial) break;
            } while (shapes.Count > known);
            // Only the last pass's counts are reported.
            if (skippedSpans > 0)
                Notes.Add(string.Format("BSII: skipped {0} bytes in {1} places", skippedBytes, skippedSpans));
        }

        public BSII_DecodeReport Report()
        {
            var report = new BSII_DecodeReport { SkippedBytes = skippedBytes, SkippedSpans = skippedSpans };
            var seen = new HashSet<uint>();
            foreach (BSII_StructDef sd in defs.Values)
            {
                for (int i = 0; i < sd.Types.Length; i++)
                {
                    uint t = sd.Types[i];
                    // Each type outside Known is listed once, under the first struct and field met
                    // while going through defs. Even types derived from an odd sibling are listed
                    // too, and a type still unresolved gets ReadAs null.
                    if (Known.ContainsKey(t) || !seen.Add(t)) continue;
                    int shape = resolved[t & 255];
                    report.UnknownTypes.Add(new BSII_UnknownType
                    {
                        Type = t,
                        Unit = sd.Name,
                        Field = sd.Names[i],
                        ReadAs = shape == 0 ? null : Describe(shape)
                    });
                }
            }
            report.UnknownTypes.Sort((x, y) => x.Type.CompareTo(y.Type));
            return report;
        }

        void ReadPass(out int skipped, out int spans)
        {
            // Reading starts at offset 8, as Prescan does.
            int o = 8;
            skipped = spans = 0;
            while (o < b.Length)
            {
                int start = o;
                BlockRead r = ReadBlock(o);
                if (r.End >= 0)
                {
                    // The end-of-definitions marker yields neither a block nor a definition and is
                    // just stepped over. On an Unknown end, TryInfer adds the block itself and
                    // returns its end.
                    if (r.Block != null) Blocks.Add(r.Block);
                    else if (r.NewDef != null && confirmed.Add(r.NewDef.Id)) defs[r.NewDef.Id] = r.NewDef;
                    o = r.End;
                }
                else if (r.End != Unknown || !TryInfer(start, out o))
                {
                    // Reached on a Bad block or when inference cannot decide; everything from
                    // start to the resynced offset counts as one skipped span.
                    o = Resync(start);
                    skipped += o - start;
                    spans++;
                }
            }
        }

        /// <summary>
        /// Reads one block by the resolved shapes: its end, a definition, or
        /// Unknown when a member's type is not yet resolved.
        /// </summary>
        BlockRead ReadBlock(int o)
        {
            var bad = new BlockRead { End = Bad };
            if (o > b.Length - 4) return bad;
            uint id = BitConverter.ToUInt32(b, o);
            if (id == 0)
            {
                BSII_StructDef nd;
                int e = ReadDef(b, o + 4, out nd);
                return e < 0 ? bad : new BlockRead { End = e, NewDef = nd };
            }
            BSII_StructDef sd;
            if (!defs.TryGetValue(id, out sd)) return bad;
            // The block's own id follows the struct id and is measured like any id.
            int end = MeasureId(b, o + 4);
            if (end < 0) return bad;
            var offsets = new int[sd.Types.Length];
            for (int i = 0; i < sd.Types.Length; i++)
            {
                // Members are measured in definition order, each from where the previous one
                // ended. The first unresolved member returns Unknown at once, even if later
                // members are resolved.
                int shape = resolved[sd.Types[i] & 255];
                if (shape == 0) return new BlockRead { End = Unknown };
                offsets[i] = end;
                end = Measure(b, end, shape, sd.Types[i]);
                if (end < 0) return bad;
            }
            return new BlockRead
            {
                End = end,
                Block = new BSII_LaidOutBlock { Def = sd, Start = o, Offsets = offsets }
            };
        }

        /// <summary>
        /// Finds the next block after a span that could not be read, whose
        /// end goes on landing on further blocks; the end of the file if none.
        /// </summary>
        int Resync(int start)
        {
            // Scans forward a byte at a time. A candidate must read fully with resolved shapes,
            // and Lands must confirm that reading carries on from its end. The value returned is
            // that block's start, so the block found is read next and only the span before it is
            // skipped.
            for (int o = start + 1; o < b.Length - 4; o++)
            {
                uint id = BitConverter.ToUInt32(b, o);
                if (id != 0 && !defs.ContainsKey(id)) continue;
                BlockRead r = ReadBlock(o);
                if ((r.Block != null || r.NewDef != null) && Lands(r.End)) return o;
            }
            return b.Length;
        }

        #endregion

        /*
         * Settles one block whose member types are not all resolved. It reads the block under every
         * surviving hypothesis, keeps the single end that later blocks bear out, and narrows the
         * hypotheses to those reaching it. Families on which all survivors agree become fixed shapes, then
         * the type table is rebuilt and the block is added.
         */
        // Shape hypotheses. An unresolved type family is assumed to have one
        // width everywhere it is used; readings of a block are held per end
        // position until the blocks that follow leave a single one.
        bool TryInfer(int start, out int end)
        {
            end = -1;

            var readings = new List<Reading>();
            try
            {
                // Each hypothesis stays separate: deciding how a family is
                // shaped retires it from the others, so walking them as one
                // set would retire it in all of them at once - including the
                // ones in which that family is read another way.
                foreach (Hyp h in alts)
                    readings.AddRange(Walk(start, h, true) ?? Enumerable.Empty<Reading>());
            }
            catch (TooManyReadings) { return false; }

            // Where readings end in different places, the blocks that follow
            // decide: an end is kept only while the next 4, 16 and 64 blocks
            // can still be read from it.
            List<int> candidates = readings.Select(r => r.End).Distinct().ToList();
            // The checks stop as soon as one candidate is left. If several still stand after 64
            // blocks, or none is left, the block goes to Resync.
            foreach (int blocks in new[] { 4, 16, 64 })
            {
                if (candidates.Count <= 1) break;
                var verdicts = candidates.Select(e =>
                    Chain(e, readings.Where(r => r.End == e).Select(r => r.H), blocks)).ToList();

                // A candidate that cannot be checked leaves the block undecided.
                if (verdicts.Any(v => v == null)) return false;

                candidates = candidates.Where((e, i) => verdicts[i] == true).ToList();
            }
            if (candidates.Count != 1) return false;
            end = candidates[0];

            var keep = readings.Where(r => r.End == candidates[0]).ToList();
            BSII_StructDef sd = defs[BitConverter.ToUInt32(b, start)];
            var offsets = new int[sd.Types.Length];
            for (int i = 0; i < offsets.Length; i++)
                offsets[i] = keep.All(r => r.Offsets[i] == keep[0].Offsets[i]) ? keep[0].Offsets[i] : -1;
            partial |= offsets.Contains(-1);

            alts = keep.Select(r => r.H).Distinct().ToList();

            // A family that every surviving hypothesis reads as one scalar is
            // resolved and retired from the hypotheses.
            foreach (uint f in alts.SelectMany(a => a.Families).Distinct().ToList())
            {
                var seen = alts.Select(a => a.Get(f)).Distinct().ToList();
                // The mask must be a single bit: 4 (binary 100) resolves the family to Scalars[2],
                // 4 bytes, while 12 (two bits) leaves it open.
                if (seen.Count == 1 && (seen[0] & (seen[0] - 1)) == 0)
                {
                    shapes[f] = Scalars[Log2(seen[0])];
                    alts = alts.Select(a => a.Without(f)).Distinct().ToList();

                    // Notes name only this block's members of the family; a family held over from
                    // earlier blocks may resolve here with no note.
                    for (int i = 0; i < sd.Types.Length; i++)
                        if (Family(sd.Types[i]) == f)
                            Notes.Add(string.Format("BSII: type 0x{0:X2} in {1}.{2} read as {3}",
                                sd.Types[i], sd.Name, sd.Names[i], Describe(ShapeFor(sd.Types[i], shapes[f]))));
                }
            }
            // This must run before the next ReadBlock so the new shapes, and the arrays derived
            // from them, are used.
            Resolve();

            Blocks.Add(new BSII_LaidOutBlock { Def = sd, Start = start, Offsets = offsets });
            return true;
        }

        /*
         * Follows readings forward through the file, recording only the definitions not held yet that
         * it meets. Walk lists every way one
         * block can be read under a hypothesis, splitting unresolved members over the scalars their family
         * still allows. Lands and Chain repeat such steps breadth-first over sets of (offset, hypothesis)
         * states to tell whether a given end keeps reading. Lands backs Resync and reads resolved blocks
         * directly; Chain backs TryInfer and walks every step. Both give up once more than MaxReadings
         * states are live.
         */
        // The scan proper: finding, for each unresolved type, which shapes
        // still fit everywhere it is used.
        #region Landing

        /// <summary>
        /// Does reading from <paramref name="o"/> keep landing on blocks?
        /// True once more than 16 blocks have been read along some path, or
        /// the file ends with nothing left unresolved; false when no reading
        /// survives or there are too many of them.
        /// </summary>
        bool Lands(int o)
        {
            // Maps each (offset, hypothesis) state to the most blocks counted on any path to it;
            // at most 64 steps are taken.
            var work = new Dictionary<(int, Hyp), int> { [(o, Hyp.Empty)] = 1 };
            for (int depth = 0; depth < 64; depth++)
            {
                var next = new Dictionary<(int, Hyp), int>();
                foreach (var pair in work)
                {
                    var (at, h) = pair.Key;
                    int read = pair.Value;
                    // More than 16 counted blocks, or the exact end of the file with no family
                    // left open, confirms the offset.
                    if (read > 16 || (at == b.Length && !h.Families.Any())) return true;

                    BlockRead r = ReadBlock(at);
                    if (r.NewDef != null && !defs.ContainsKey(r.NewDef.Id)) defs[r.NewDef.Id] = r.NewDef;
                    // Only data blocks and definitions count; the end-of-definitions marker and
                    // blocks read through Walk move the offset without raising the count.
                    if (r.End >= 0) Keep(next, (r.End, h), read + (r.Block != null || r.NewDef != null ? 1 : 0));
                    else if (r.End == Unknown)
                    {
                        // The block is walked under this state's hypothesis, which may split it
                        // into several states.
                        try
                        {
                            var steps = Walk(at, h, false);
                            if (steps != null) foreach (var rd in steps) Keep(next, (rd.End, rd.H), read);
                        }
                        catch (TooManyReadings) { return false; }
                    }
                }
                // No live state means every reading failed, and too many means the check is
                // abandoned; both count as not landing.
                if (next.Count == 0 || next.Count > MaxReadings) return false;
                work = next;
            }
            return false;
        }

        static void Keep(Dictionary<(int, Hyp), int> states, (int, Hyp) key, int read)
        {
            // The larger count is kept, so a state reached by a longer run is not undercounted.
            if (!states.TryGetValue(key, out int prev) || prev < read) states[key] = read;
        }

        #endregion
        #region Lookahead

        /// <summary>
        /// True when the readings from <paramref name="o"/> reach the end of
        /// the file or carry on for the given number of blocks, false when
        /// none of them does, null when there are too many to follow.
        /// </summary>
        bool? Chain(int o, IEnumerable<Hyp> start, int blocks)
        {
            // One state per starting hypothesis; duplicates merge in the set.
            var work = new HashSet<(int, Hyp)>(start.Select(h => (o, h)));
            for (int depth = 0; depth < blocks; depth++)
            {
                var next = new HashSet<(int, Hyp)>();
                foreach (var pair in work)
                {
                    var (at, h) = pair;
                    // The exact end of the file is enough here, whatever families the hypothesis
                    // still leaves open.
                    if (at == b.Length) return true;
                    List<Reading> more;
                    try { more = Walk(at, h, false); }
                    catch (TooManyReadings) { return null; }
                    if (more != null) foreach (var r in more) next.Add((r.End, r.H));
                }
                if (next.Count == 0) return false;
                if (next.Count > MaxReadings) return null;
                work = next;
            }
            return true;
        }

        #endregion
        #region Walking

        /// <summary>
        /// Every way of reading a block here under <paramref name="h"/>, or
        /// null when none fits. Resolved types are measured; an unresolved
        /// one is tried at every scalar its family still allows, and each
        /// distinct end is carried on with the scalars that reach it.
        /// </summary>
        List<Reading> Walk(int o, Hyp h, bool withOffsets)
        {
            if (o > b.Length - 4) return null;
            uint id = BitConverter.ToUInt32(b, o);

            // A definition needs no hypothesis, so it gives one reading that keeps h. One whose id
            // is not held yet, as Prescan leaves out those with no fields, is added, so the
            // blocks of its type that follow can be read.
            if (id == 0)
            {
                BSII_StructDef nd;
                int e = ReadDef(b, o + 4, out nd);
                if (nd != null && !defs.ContainsKey(nd.Id)) defs[nd.Id] = nd;
                return e < 0 ? null
                    : new List<Reading> { new Reading { End = e, H = h } };
            }
            if (!defs.TryGetValue(id, out BSII_StructDef sd)) return null;
            int end = MeasureId(b, o + 4);
            if (end < 0) return null;

            // Paths start after the struct id and the block's own id. After each member, states
            // holds one path per distinct end and hypothesis.
            var starts = new List<Path> { new Path { Offset = end, H = h } };
            foreach (uint t in sd.Types)
            {
                var states = new Dictionary<(int, Hyp), Path>();
                int r = resolved[t & 255];
                foreach (Path p in starts)
                {
                    if (r != 0)
                    {
                        Add(states, Measure(b, p.Offset, r, t), p.H, p);
                        continue;
                    }

                    // Try every scalar the family still allows and group
                    // them by where the member ends.
                    uint family = Family(t);
                    // Narrowing by family makes a type and its array share one guessed scalar. The
                    // narrowed mask rides on the path, so a family used twice in one block, or
                    // again in later blocks, is held to the same width.
                    int mask = p.H.Get(family);
                    var fits = new List<KeyValuePair<int, int>>();
                    for (int i = 0; i < Scalars.Length; i++)
                    {
                        if ((mask & (1 << i)) == 0) continue;
                        int e = Measure(b, p.Offset, ShapeFor(t, Scalars[i]), t);
                        if (e < 0) continue;
                        int j = fits.FindIndex(x => x.Key == e);
                        // Scalars ending at the same offset share one state. A 4-byte guess and a
                        // string of length 0 both end at o+4, so bits 2 and 14 go into one mask.
                        if (j < 0) fits.Add(new KeyValuePair<int, int>(e, 1 << i));
                        else fits[j] = new KeyValuePair<int, int>(e, fits[j].Value | (1 << i));
                    }
                    foreach (var fit in fits)
                        Add(states, fit.Key, p.H.With(family, fit.Value), p);
                }
                if (states.Count == 0) return null;
                // Too many states after a single member aborts the whole walk through the
                // exception.
                if (states.Count > MaxReadings) throw new TooManyReadings();
                starts = states.Values.ToList();
            }
            return starts.Select(p => new Reading
            {
                End = p.Offset,
                H = p.H,
                Offsets = withOffsets ? Offsets(p, sd.Types.Length) : null
            }).ToList();
        }

        static void Add(Dictionary<(int, Hyp), Path> next, int end, Hyp h, Path from)
        {
            // Failed ends are dropped. When two paths reach the same end and hypothesis, the first
            // one stays, so its member offsets are the ones reported.
            if (end < 0 || next.ContainsKey((end, h))) return;
            next[(end, h)] = new Path { Offset = end, H = h, Prev = from };
        }

        /// <summary>
        /// Each Prev link holds where the next member starts, so stepping back count links from the
        /// block's end fills offsets from the last member to the first.
        /// </summary>
        static int[] Offsets(Path p, int count)
        {
            var offsets = new int[count];
            for (int i = count - 1; i >= 0; i--)
            {
                p = p.Prev;
                offsets[i] = p.Offset;
            }
            return offsets;
        }

        #endregion
    }
}
