/*
 * The pieces BSII_Layout works with: a structure definition as the file declares it, a block laid
 * out against one, and the report of what a decode could not read cleanly.
 */
using System.Collections.Generic;

namespace SIIDecryptSharp
{
    public class BSII_StructDef
    {
        public uint Id;
        public string Name;
        public string[] Names;
        public uint[] Types;
        public Dictionary<uint, string>[] Ordinals;
    }

    public class BSII_LaidOutBlock
    {
        public int Start;
        public int[] Offsets;
        public BSII_StructDef Def;
    }

    public class BSII_DecodeReport
    {
        public List<BSII_UnknownType> UnknownTypes = new List<BSII_UnknownType>();
        public int SkippedSpans;
        public int SkippedBytes;
        public bool Clean { get { return SkippedSpans == 0 && UnknownTypes.Count == 0; } }
    }

    public class BSII_UnknownType
    {
        public uint Type;
        public string Unit;
        public string Field;
        public string ReadAs;
    }

    public class IDComplexType
    {
    }
}
