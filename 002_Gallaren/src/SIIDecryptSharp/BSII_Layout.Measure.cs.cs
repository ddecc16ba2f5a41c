/*
 * Follows readings forward through the file without recording anything. Walk lists every way one
 * block can be read under a hypothesis, splitting unresolved members over the scalars their family
 * still allows. Lands and Chain repeat such steps breadth-first over sets of (offset, hypothesis)
 * states to tell whether a given end keeps reading. Lands backs Resync and reads resolved blocks
 * directly; Chain backs TryInfer and walks every step. Both give up once more than MaxReadings
 * states are live.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SIIDecryptSharp
{
    /// <summary>
    /// The scan proper: finding, for each unresolved type, which shapes
    /// still fit everywhere it is used.
    /// </summary>
    partial class BSII_Layout
    {
        #region Instability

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
            var work = new Dictionary<ValueTuple<int, Hyp>, int> { [(o, Hyp.Empty)] = 1 };
            for (int depth = 0; depth < 64; depth++)
            {
                var next = new Dictionary<ValueTuple<int, Hyp>, int>();
                foreach (var pair in work)
                {
                    var (at, h) = pair.Key;
                    int read = pair.Value;
                    // More than 16 counted blocks, or the exact end of the file with no family
                    // left open, confirms the offset.
                    if (read > 16 || (at == b.Length && !h.Families.Any())) return true;

                    BlockRead r = ReadBlock(at);
                    // Only data blocks and definitions count; the end-of-definitions marker and
                    // blocks read through Walk move the offset without raising the count.
                    if (r.End >= 0) Keep(next, (r.End, h), read + (r.Block != null || r.NewDef != null ? 1 : 0));
                    else if (r.End == -2)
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

        static void Keep(Dictionary<ValueTuple<int, Hyp>, int> states, ValueTuple<int, Hyp> key, int read)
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
        System.Nullable<bool> Chain(int o, IEnumerable<Hyp> start, int blocks)
        {
            // One state per starting hypothesis; duplicates merge in the set.
            var work = new HashSet<ValueTuple<int, Hyp>>(start.Select(h => (o, h)));
            for (int depth = 0; depth < blocks; depth++)
            {
                var next = new HashSet<ValueTuple<int, Hyp>>();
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

            // A definition needs no hypothesis, so it gives one reading that keeps h; the
            // definition itself is not recorded.
            if (id == 0)
            {
                BSII_StructDef nd;
                int e = ReadDef(b, o + 4, out nd);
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
                var states = new Dictionary<ValueTuple<int, Hyp>, Path>();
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

        static void Add(Dictionary<ValueTuple<int, Hyp>, Path> next, int end, Hyp h, Path from)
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
