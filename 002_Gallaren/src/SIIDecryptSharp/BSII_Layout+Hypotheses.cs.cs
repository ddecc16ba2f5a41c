/*
 * Settles one block whose member types are not all resolved. It reads the block under every
 * surviving hypothesis, keeps the single end that later blocks bear out, and narrows the
 * hypotheses to those reaching it. Families on which all survivors agree become fixed shapes, then
 * the type table is rebuilt and the block is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SIIDecryptSharp
{
    /// <summary>
    /// Shape hypotheses. An unresolved type family is assumed to have one
    /// width everywhere it is used; readings of a block are held per end
    /// position until the blocks that follow leave a single one.
    /// </summary>
    partial class BSII_Layout
    {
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
    }
}
