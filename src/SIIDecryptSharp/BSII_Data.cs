/*
 * Holds the decoded parts of a binary save file. BSII_Data carries a header with a signature and
 * version, plus two lists of structure blocks, all created empty. Each block carries a type code,
 * structure id, validity flag, name, ID and a list of data segments. Each segment pairs a name and
 * type code with an untyped value.
 */
using System.Collections.Generic;

namespace SIIDecryptSharp
{
    #region Critical Data Structures

    public class BSII_Data
    {
        public BSII_Header Header { get; set; }
        public List<BSII_StructureBlock> Blocks { get; set; }
        public List<BSII_StructureBlock> DecodedBlocks { get; set; }
        public BSII_Data()
        {
            Header = new BSII_Header();
            Blocks = new List<BSII_StructureBlock>();
            DecodedBlocks = new List<BSII_StructureBlock>();
        }
    }

    public class BSII_Header
    {
        public uint Signature { get; set; }
        public uint Version { get; set; }
        public BSII_Header() { }
    }

    public class BSII_StructureBlock
    {
        /// <summary>
        /// A static counter shared by every block. Each new block takes the next value as uId, in
        /// creation order.
        /// </summary>
        static int _uniqueId = 0;
        public uint Type { get; set; }
        public uint StructureId { get; set; }
        public bool Validity { get; set; }
        public string Name { get; set; }
        public List<BSII_DataSegment> Segments { get; set; }
        int uId = _uniqueId++;
        public BSII_StructureBlock()
        {
            Segments = new List<BSII_DataSegment>();
        }

        public IDComplexType ID { get; set; }
    }
    public class BSII_DataSegment 
    {
        public string Name { get; set; }
        public uint Type { get; set; }
        /// <summary>
        /// The value is an object, stored next to the numeric type code in Type.
        /// </summary>
        public object Value { get; set; }
        public BSII_DataSegment() { }
    }
    #endregion
}
