/*
 * Opens a save file as the text SII that SaveReader reads. A text save ("SiiNunit") comes back as
 * it is. A binary save ("BSII") is laid out by BSII_Layout and written out unit by unit as
 * "name : id {", " key: value" lines and "}", arrays as a count line and "key[i]: value" lines;
 * a member whose type or offset the layout could not settle is left out, and the layout's report
 * is handed back. Any other form is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SIIDecryptSharp
{
    public static class Decryptor
    {
        const uint TextSignature = 0x4E696953;   // "SiiN"
        const uint BinarySignature = 0x49495342; // "BSII"
        const string TokenChars = "0123456789abcdefghijklmnopqrstuvwxyz_";
        static readonly HashSet<uint> Written = new HashSet<uint> { 1, 3, 5, 7, 9, 17, 23, 25, 37, 39, 41, 43, 47, 49, 51, 53, 55, 57, 59, 61, 65 };

        /// <summary>The save as text SII; with decode false a binary save comes back as read.</summary>
        public static byte[] Decrypt(string path, out BSII_DecodeReport report, bool decode)
        {
            report = null;
            byte[] b = File.ReadAllBytes(path);
            uint signature = b.Length < 8 ? 0 : BitConverter.ToUInt32(b, 0);
            if (signature == TextSignature) return b;
            if (signature != BinarySignature) throw new InvalidDataException("Not a text or binary save: " + path);
            if (!decode) return b;

            var layout = new BSII_Layout(b, BitConverter.ToUInt32(b, 4));
            layout.Read();
            report = layout.Report();

            var text = new StringBuilder("SiiNunit\n{\n");
            foreach (BSII_LaidOutBlock block in layout.Blocks)
            {
                string id;
                Id(b, block.Start + 4, out id);
                text.Append(block.Def.Name).Append(" : ").Append(id).Append(" {\n");
                for (int i = 0; i < block.Def.Types.Length; i++)
                    Member(text, b, block.Offsets[i], block.Def.Types[i], block.Def.Names[i], block.Def.Ordinals[i]);
                text.Append("}\n");
            }
            text.Append("}\n");
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        static void Member(StringBuilder text, byte[] b, int o, uint t, string name, Dictionary<uint, string> ordinals)
        {
            // The family (the odd type) names what this writer knows; an array is its even sibling.
            if (o < 0 || !Written.Contains((t - 1) | 1)) return;
            string value;
            if ((t & 1) == 1)
            {
                Value(b, o, t, ordinals, out value);
                text.Append(' ').Append(name).Append(": ").Append(value).Append('\n');
                return;
            }
            uint count = BitConverter.ToUInt32(b, o);
            text.Append(' ').Append(name).Append(": ").Append(count).Append('\n');
            o += 4;
            for (uint i = 0; i < count; i++)
            {
                o = Value(b, o, t - 1, ordinals, out value);
                text.Append(' ').Append(name).Append('[').Append(i).Append("]: ").Append(value).Append('\n');
            }
        }

        // One scalar of type t at o: its text and its end.
        static int Value(byte[] b, int o, uint t, Dictionary<uint, string> ordinals, out string value)
        {
            value = null;
            switch (t)
            {
                case 1:
                    int n = (int)BitConverter.ToUInt32(b, o);
                    value = "\"" + Encoding.UTF8.GetString(b, o + 4, n).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
                    return o + 4 + n;
                case 3: value = Token(BitConverter.ToUInt64(b, o)); if (value.Length == 0) value = "\"\""; return o + 8;
                case 5: value = Floats(b, o, 1); return o + 4;
                case 7: value = "(" + Floats(b, o, 2) + ")"; return o + 8;
                case 9: value = "(" + Floats(b, o, 3) + ")"; return o + 12;
                case 17:
                    value = "(" + string.Join(", ", Enumerable.Range(0, 3).Select(i => BitConverter.ToInt32(b, o + 4 * i))) + ")";
                    return o + 12;
                case 23: value = "(" + Floats(b, o, 1) + "; " + Floats(b, o + 4, 3) + ")"; return o + 16;
                case 25:
                    value = "(" + Floats(b, o, 3) + ") (" + Floats(b, o + 16, 1) + "; " + Floats(b, o + 20, 3) + ")";
                    return o + 32;
                case 37: value = BitConverter.ToInt32(b, o).ToString(CultureInfo.InvariantCulture); return o + 4;
                case 39: case 47: value = BitConverter.ToUInt32(b, o).ToString(CultureInfo.InvariantCulture); return o + 4;
                case 41: value = BitConverter.ToInt16(b, o).ToString(CultureInfo.InvariantCulture); return o + 2;
                case 43: value = BitConverter.ToUInt16(b, o).ToString(CultureInfo.InvariantCulture); return o + 2;
                case 49: case 65: value = BitConverter.ToInt64(b, o).ToString(CultureInfo.InvariantCulture); return o + 8;
                case 51: value = BitConverter.ToUInt64(b, o).ToString(CultureInfo.InvariantCulture); return o + 8;
                case 53: value = b[o] != 0 ? "true" : "false"; return o + 1;
                case 55:
                    uint ordinal = BitConverter.ToUInt32(b, o);
                    value = ordinals != null && ordinals.TryGetValue(ordinal, out string named) ? named : ordinal.ToString(CultureInfo.InvariantCulture);
                    return o + 4;
                default: return Id(b, o, out value);   // 57, 59, 61
            }
        }

        static string Floats(byte[] b, int o, int count)
        {
            return string.Join(", ", Enumerable.Range(0, count).Select(i => BitConverter.ToSingle(b, o + 4 * i).ToString("R", CultureInfo.InvariantCulture)));
        }

        // Base-38 digits, lowest first; digit 0 ends the token.
        static string Token(ulong v)
        {
            var s = new StringBuilder();
            for (; v != 0; v /= 38) s.Append(TokenChars[(int)(v % 38) - 1]);
            return s.ToString();
        }

        // A count byte and that many tokens joined by dots, "null" for none, or 0xFF and a nameless value.
        static int Id(byte[] b, int o, out string value)
        {
            int n = b[o++];
            if (n == 0xFF)
            {
                ulong v = BitConverter.ToUInt64(b, o);
                var parts = Enumerable.Range(0, 4).Select(i => (v >> (48 - 16 * i)) & 0xFFFF).SkipWhile(p => p == 0).Select(p => p.ToString("x"));
                value = "_nameless." + string.Join(".", parts);
                return o + 8;
            }
            value = n == 0 ? "null" : string.Join(".", Enumerable.Range(0, n).Select(i => Token(BitConverter.ToUInt64(b, o + 8 * i))));
            return o + 8 * n;
        }
    }
}
