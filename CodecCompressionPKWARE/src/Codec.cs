/*
 * Decompresses a fixed-Huffman LZ77 stream. A two-byte header chooses raw or Huffman-coded
 * literals and sets the number of low distance bits; after it, each flag bit selects either a
 * literal byte or a length/distance copy from output already written. Run builds three Huffman
 * tables (literals, lengths, distance high bits) from built-in codes on every call. It then loops
 * until the input is used up, the end-marker length 519 appears, or a copy fails. The decoded
 * bytes come back as the only non-null part of the result.
 */
using System.Collections.Generic;
using System.IO;
using WombatCommon;
using WombatCommon.Codec;

namespace CodecCompressionPKWARE
{
    /// <summary>
    /// Holds no state, so every Run call starts from freshly filled tables.
    /// </summary>
    public class Codec : ICodecAssembly
    {
        public string GetName()
        {
            return "PKWARE";
        }

        /// <summary>
        /// Returns a new empty set on each call.
        /// </summary>
        public HashSet<string> GetImplement()
        {
            return new HashSet<string>();
        }

        /// <summary>
        /// Lengths 2 to 9 get fixed codes of 2 to 5 bits. Then come eight groups of 2, 4, up to 256
        /// lengths, each a base code with 1 to 8 extra bits appended. The groups hold 510 lengths
        /// counting up from 10, so the last value is 519, which Run treats as end of stream.
        /// </summary>
        private void FillLengthTable(HuffmanTable table)
        {
            table.AddEntry(0x0005, 3, 0x0002);
            table.AddEntry(0x0003, 2, 0x0003);
            table.AddEntry(0x0004, 3, 0x0004);
            table.AddEntry(0x0003, 3, 0x0005);
            table.AddEntry(0x0005, 4, 0x0006);
            table.AddEntry(0x0004, 4, 0x0007);
            table.AddEntry(0x0003, 4, 0x0008);
            table.AddEntry(0x0005, 5, 0x0009);
            uint[] length = new uint[] { 5, 5, 5, 6, 6, 6, 7, 7 };
            uint[] baseArr = new uint[] { 4, 3, 2, 3, 2, 1, 1, 0 };
            uint entry = 0xA;
            for (int extraBits = 1; extraBits < 8 + 1; extraBits++)
            {
                int k = 1 << extraBits;
                for (uint i = 0; i < k; i++)
                {
                    // The group's base code is shifted up to leave room for the extra bits, and
                    // the code length is the group's base length plus extraBits: 5 + 1 = 6 bits
                    // for lengths 10 and 11.
                    uint entryExtra = baseArr[extraBits - 1] << extraBits;
                    //Reverse bits
                    uint added = 0;
                    // Reverses the low extraBits bits of i: each step shifts added right and sets
                    // its top bit when the next bit of i, taken from the top, is set. With two
                    // extra bits, i = 1 (01) becomes 2 (10).
                    uint b = (uint)(1 << (extraBits - 1));
                    uint compare = (uint)(1 << (extraBits - 1));
                    for (int j = 0; j < extraBits; j++)
                    {
                        added >>= 1;
                        if ((i & compare) != 0)
                        {
                            added |= b;
                        }
                        compare >>= 1;
                    }
                    entryExtra += added;
                    table.AddEntry(entryExtra, (int)(length[extraBits - 1] + extraBits), entry);
                    entry++;
                }
            }
        }

        /// <summary>
        /// Literal codes are grouped by bit length from 4 to 13. Within a group, each next byte
        /// value gets a code one lower than the previous one, counting down from a fixed top code.
        /// </summary>
        private void FillLitTable(HuffmanTable table)
        {
            table.AddEntry(0x000F, 4, 0x0020);
            uint[] chars5 = new uint[] { 0x45, 0x61, 0x65, 0x69, 0x6c, 0x6e, 0x6F, 0x72, 0x73, 0x74, 0x75 };
            for (int i = 0; i < chars5.Length; i++)
            {
                table.AddEntry((uint)(0x1D - i), 5, chars5[i]);
            }
            uint[] chars6 = new uint[] { 0x2D, 0x31, 0x41, 0x43, 0x44, 0x49, 0x4C, 0x4E, 0x4F, 0x52, 0x53, 0x54, 0x62, 0x63, 0x64, 0x66, 0x67, 0x68, 0x6D, 0x70 };
            for (int i = 0; i < chars6.Length; i++)
            {
                table.AddEntry((uint)(0x25 - i), 6, chars6[i]);
            }
            uint[] chars7 = new uint[] { 0xA, 0xD, 0x28, 0x29, 0x2C, 0x2E, 0x30, 0x32, 0x33, 0x34, 0x35, 0x37, 0x38, 0x3D, 0x42, 0x46, 0x4D, 0x50, 0x55, 0x6B, 0x77 };
            for (int i = 0; i < chars7.Length; i++)
            {
                table.AddEntry((uint)(0x23 - i), 7, chars7[i]);
            }
            uint[] chars8 = new uint[] { 0x09, 0x22, 0x27, 0x2A, 0x2F, 0x36, 0x39, 0x3A, 0x47, 0x48, 0x57, 0x5B, 0x5F, 0x76, 0x78, 0x79 };
            for (int i = 0; i < chars8.Length; i++)
            {
                table.AddEntry((uint)(0x1D - i), 8, chars8[i]);
            }
            uint[] chars9 = new uint[] { 0x2B, 0x3E, 0x4B, 0x56, 0x58, 0x59, 0x5D };
            for (int i = 0; i < chars9.Length; i++)
            {
                table.AddEntry((uint)(0x1B - i), 9, chars9[i]);
            }
            uint[] chars10 = new uint[] { 0x21, 0x24, 0x26, 0x71, 0x7A };
            for (int i = 0; i < chars10.Length; i++)
            {
                table.AddEntry((uint)(0x29 - i), 10, chars10[i]);
            }
            uint[] chars11 = new uint[] { 0x00, 0x3C, 0x3F, 0x4A, 0x51, 0x5A, 0x5C, 0x6A, 0x7B, 0x7C };
            for (int i = 0; i < chars11.Length; i++)
            {
                table.AddEntry((uint)(0x49 - i), 11, chars11[i]);
            }
            // The 12- and 13-bit groups are given as inclusive ranges of byte values, with one
            // running code counting down across all ranges of the group. The first 12-bit range,
            // 0x01 to 0x08, takes codes 0x7F down to 0x78.
            uint entryIndex = 0x7f;
            uint[] rangeStart12 = new uint[] { 0x01, 0x0B, 0x0E, 0x1B, 0x23, 0x25, 0x3B, 0x40, 0x5E, 0x60, 0x7D, 0xB0, 0xE1, 0xE5, 0xE9, 0xEE, 0xF2 };
            uint[] rangeEnd12 =   new uint[] { 0x08, 0x0C, 0x19, 0x1f, 0x23, 0x25, 0x3B, 0x40, 0x5E, 0x60, 0x7F, 0xDF, 0xE1, 0xE5, 0xE9, 0xEE, 0xF4 };
            for (int j = 0; j < rangeStart12.Length; j++)
            {
                for (uint ch = rangeStart12[j]; ch <= rangeEnd12[j]; ch++)
                {
                    table.AddEntry(entryIndex, 12, ch);
                    entryIndex--;
                }
            }
            entryIndex = 0x49;
            uint[] rangeStart13 = new uint[] { 0x1A, 0x80, 0xE0, 0xE2, 0xE6, 0xEA, 0xEF, 0xF5 };
            uint[] rangeEnd13 =   new uint[] { 0x1A, 0xAF, 0xE0, 0xE4, 0xE8, 0xED, 0xF1, 0xFF };
            for (int j = 0; j < rangeStart13.Length; j++)
            {
                for (uint ch = rangeStart13[j]; ch <= rangeEnd13[j]; ch++)
                {
                    table.AddEntry(entryIndex, 13, ch);
                    entryIndex--;
                }
            }
        }

        /// <summary>
        /// The three shortest codes map to 0, 1 and 2, and the rest take the table's current
        /// EntryCount as their value, in insertion order. 3 + 4 + 15 + 26 + 16 codes give 64
        /// entries.
        /// </summary>
        private void FillOffsetTable(HuffmanTable table)
        {
            table.AddEntry(0x0003, 2, 0);
            table.AddEntry(0x000B, 4, 1);
            table.AddEntry(0x000A, 4, 2);
            for (uint i = 19; i >= 16; i--)
            {
                table.AddEntry(i, 5, table.EntryCount);
            }
            for (uint i = 31; i >= 17; i--)
            {
                table.AddEntry(i, 6, table.EntryCount);
            }
            for (uint i = 33; i >= 8; i--)
            {
                table.AddEntry(i, 7, table.EntryCount);
            }
            for (int i = 15; i >= 0; i--)
            {
                table.AddEntry((uint)i, 8, table.EntryCount);
            }
        }

        public ICodec.Result Run(DataStreamBase input, SymbolTable table, List<ICodec.Result> resultsList)
        {
            DataStreamMemory output = new DataStreamMemory();
            HuffmanTable literalTable = new HuffmanTable();
            FillLitTable(literalTable);
            HuffmanTable lengthTable = new HuffmanTable();
            FillLengthTable(lengthTable);
            HuffmanTable offsetTable = new HuffmanTable();
            FillOffsetTable(offsetTable);

            // A zero first byte means literals are stored as plain 8-bit values; any other value
            // means they are Huffman-coded. The second byte is how many low distance bits follow
            // each distance code.
            byte codec = input.ReadByte();
            byte extraBits = input.ReadByte();

            while (input.Position < input.Size)
            {
                // One flag bit per token: 0 for a literal, 1 for a copy.
                if (input.ReadBits8L(1) == 0)
                {
                    if (codec == 0)
                    {
                        output.WriteUnsigned8((byte)input.ReadBits8L(8));
                    }
                    else
                    {
                        output.WriteUnsigned8((byte)input.ReadHuffmanEntry8L(literalTable));
                    }
                }
                else
                {
                    uint length = input.ReadHuffmanEntry8L(lengthTable);
                    // 519 is the last length the table can produce and marks the end of data.
                    if (length == 519)
                        break;
                    uint offset = input.ReadHuffmanEntry8L(offsetTable);
                    uint lowBits;
                    // A two-byte copy takes only 2 low bits, so it can reach less far back than
                    // longer copies.
                    if (length == 2)
                    {
                        lowBits = input.ReadBits8L(2);
                        offset <<= 2;
                    }
                    else
                    {
                        lowBits = input.ReadBits8L(extraBits);
                        offset <<= extraBits;
                    }
                    // With extraBits 6, high part 3 and low bits 5, pos = (3 << 6) + 5 = 197, and
                    // the copy starts 198 bytes before the end of output, since pos 0 means the
                    // last byte written.
                    uint pos = offset + lowBits;
                    // A false return stops decoding and keeps what has been written so far.
                    if (!output.CopyBytes(-((long)(pos + 1)), SeekOrigin.End, (int)length))
                    {
                        break;
                    }
                }
            }
            return new ICodec.Result(null, null, output, null);
        }
    }
}
