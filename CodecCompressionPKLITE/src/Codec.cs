/*
 * Rebuilds a DOS MZ executable from a compressed one by decoding an LZ-style bitstream and a
 * packed relocation list, then writing a fresh header in front of the result. Run takes its start
 * offsets, literal handling and header layout from the integer "pklite-version" in the symbol
 * table, with separate paths for 5, 12 and 15. Run decodes the body from flag bits and calls
 * GetOffsetHigh for the upper bits of each back-reference distance. Both read bits from the same
 * input stream, so the order of reads must match the encoded order exactly. After the end marker,
 * the relocation data and the trailing header words are read from where the bitstream stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WombatCommon;
using WombatCommon.Codec;

namespace CodecCompressionPKLITE
{
    /// <summary>
    /// Codec plug-in entry point. It keeps no state between calls, so each Run works only from the
    /// stream and symbol table it is given.
    /// </summary>
    public class Codec : ICodecAssembly
    {
        /// <summary>
        /// Name under which this codec is registered.
        /// </summary>
        public string GetName()
        {
            return "PKLITE";
        }

        /// <summary>
        /// Returns a new empty set on every call.
        /// </summary>
        public HashSet<string> GetImplement()
        {
            return new HashSet<string>();
        }

        /// <summary>
        /// Decodes the upper part (0 to 31) of a back-reference distance with a variable-length
        /// prefix code, read one bit at a time. A leading 1 bit gives 0 in a single bit. Otherwise
        /// the following bits walk the nested branches, with shorter codes for smaller values:
        /// 0,0,0,0,0 gives 1, while 0,1,1,1,1,1,1 gives 31 after seven bits. Run shifts the result
        /// left by 8, so distances reach at most 31 * 256 + 255 = 8191.
        /// </summary>
        public int GetOffsetHigh(DataStreamBase stream)
        {
            int offsetHigh;

            // Each nested test reads exactly one bit, so the number of bits used equals the depth
            // of the branch reached.
            if (stream.ReadBit16L(true) == 0)
            {
                if (stream.ReadBit16L(true) == 0)
                {
                    if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            offsetHigh = 1;
                        }
                        else
                        {
                            offsetHigh = 2;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            offsetHigh = 3;
                        }
                        else
                        {
                            offsetHigh = 4;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        offsetHigh = 5;
                    }
                    else
                    {
                        offsetHigh = 6;
                    }
                }
                else if (stream.ReadBit16L(true) == 0)
                {
                    if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            if (stream.ReadBit16L(true) == 0)
                            {
                                offsetHigh = 7;
                            }
                            else
                            {
                                offsetHigh = 8;
                            }
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            offsetHigh = 9;
                        }
                        else
                        {
                            offsetHigh = 10;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            offsetHigh = 11;
                        }
                        else
                        {
                            offsetHigh = 12;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        offsetHigh = 13;
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        offsetHigh = 14;
                    }
                    else
                    {
                        offsetHigh = 15;
                    }
                }
                else if (stream.ReadBit16L(true) == 0)
                {
                    if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            if (stream.ReadBit16L(true) == 0)
                            {
                                offsetHigh = 16;
                            }
                            else
                            {
                                offsetHigh = 17;
                            }
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            offsetHigh = 18;
                        }
                        else
                        {
                            offsetHigh = 19;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            offsetHigh = 20;
                        }
                        else
                        {
                            offsetHigh = 21;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        offsetHigh = 22;
                    }
                    else
                    {
                        offsetHigh = 23;
                    }
                }
                else if (stream.ReadBit16L(true) == 0)
                {
                    if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            offsetHigh = 24;
                        }
                        else
                        {
                            offsetHigh = 25;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        offsetHigh = 26;
                    }
                    else
                    {
                        offsetHigh = 27;
                    }
                }
                else if (stream.ReadBit16L(true) == 0)
                {
                    if (stream.ReadBit16L(true) == 0)
                    {
                        offsetHigh = 28;
                    }
                    else
                    {
                        offsetHigh = 29;
                    }
                }
                else if (stream.ReadBit16L(true) == 0)
                {
                    offsetHigh = 30;
                }
                else
                {
                    offsetHigh = 31;
                }
            }
            else
            {
                offsetHigh = 0;
            }

            return offsetHigh;
        }

        /// <summary>
        /// Decompresses the whole input and returns a new memory stream holding the rebuilt
        /// executable. The table must hold "pklite-version" and "minExtraParagraphs", and for
        /// versions 12 and 15 also "headerParagraphs"; GetOrThrowInt is used for each of them. The
        /// output order is the two signature bytes, the header, the 4-byte relocation entries, zero
        /// padding, then the decoded body.
        /// </summary>
        public ICodec.Result Run(DataStreamBase stream, SymbolTable table, List<ICodec.Result> resultsList)
        {
            List<byte> body = new List<byte>();
            // Stays empty except for version 15, so appending it after decoding changes nothing
            // for other versions.
            byte[] extraStart = new byte[] { };

            int version = table.GetOrThrowInt("pklite-version");
            int minExtraParagraphs = table.GetOrThrowInt("minExtraParagraphs");
            if (version == 15)
            {
                DataStreamMemory clearStream = new DataStreamMemory(618);
                for (int i = 0; i < 310; i++)
                {
                    clearStream.WriteUnsigned16(0);
                }
                clearStream.Seek(-2, System.IO.SeekOrigin.End);
                stream.Seek(0x312, System.IO.SeekOrigin.Begin);
                ushort key = 0x127E;
                for (int i = 0; i < 310; i++)
                {
                    ushort newKey = (ushort)stream.ReadUnsigned16();
                    clearStream.WriteUnsigned16((ushort)(newKey ^ key));
                    key = newKey;
                    if (i != 309)
                    {
                        clearStream.Seek(-4, System.IO.SeekOrigin.Current);
                        stream.Seek(-4, System.IO.SeekOrigin.Current);
                    }
                }

                // For version 15 these fixed bytes are appended after the decoded body, and the
                // header's entry point is later set to where they start.
                extraStart = new byte[] {
                    0xC7, 0x06, 0x5C, 0x00, 0x50, 0x4B, 0x8C, 0xD8,
                    0x05, 0x10, 0x00, 0x50, 0xB8, 0x00, 0x00, 0x50,
                    0xCB
                };
            }

            // Start of the compressed bitstream. Version 12 and any other value both begin at
            // 0x2F0.
            if (version == 5 || version == 15)
            {
                stream.Seek(0x320, System.IO.SeekOrigin.Begin);
            }
            else if (version == 12)
            {
                stream.Seek(0x2F0, System.IO.SeekOrigin.Begin);
            }
            else
            {
                stream.Seek(0x2F0, System.IO.SeekOrigin.Begin);
            }

            // Decoding runs until the input is used up with no bits left buffered, or until the
            // in-stream end marker breaks out below.
            while (!(stream.Position >= stream.Size && stream.BitstreamBitsAvailable <= 0))
            {
                // A set flag bit starts a back-reference (length, then distance); a clear one
                // starts a single literal byte.
                if (stream.ReadBit16L(true) != 0)
                {
                    // The length is a prefix code. After the flag, a 1 bit followed by 0 or 1
                    // gives 2 or 3. Longer codes cover 4 to 24, and one branch escapes to a whole
                    // length byte.
                    int count = 0;
                    if (stream.ReadBit16L(true) == 1)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count = 2;
                        }
                        else
                        {
                            count = 3;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count = 4;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count = 5;
                        }
                        else
                        {
                            count = 6;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count = 7;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count = 8;
                        }
                        else
                        {
                            count = 9;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count = 10;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count = 11;
                        }
                        else
                        {
                            count = 12;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        // Escape group, reached by the bits 0,1,1,1,0 after the flag. A further 0
                        // reads a length byte, while 1,0 gives 13 and 1,1 gives 14.
                        if (stream.ReadBit16L(true) == 0)
                        {
                            // Byte 0xFE goes back to the next flag without copying anything. Byte
                            // 0xFF ends the bitstream so the relocation data that follows can be
                            // read. Any other value is a length of 25 plus the byte, so 0 gives 25
                            // and 0xFD gives 278.
                            long x = stream.ReadUnsigned8();
                            if (x == 0xFE)
                            {
                                continue;
                            }
                            else if (x == 0xFF)
                            {
                                break;
                            }
                            count = 25 + (int)x;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count = 13;
                        }
                        else
                        {
                            count = 14;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count = 15;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count = 16;
                        }
                        else
                        {
                            count = 17;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count = 18;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count = 19;
                        }
                        else
                        {
                            count = 20;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count = 21;
                        }
                        else
                        {
                            count = 22;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        count = 23;
                    }
                    else
                    {
                        count = 24;
                    }

                    int offset = 0;

                    // Length-2 matches carry only a one-byte distance, so GetOffsetHigh is skipped
                    // and they reach back at most 255 bytes.
                    if (count != 2)
                    {
                        offset += GetOffsetHigh(stream) << 8;
                    }

                    offset = (int)(offset + stream.ReadUnsigned8());
                    // Turns the distance into an absolute index into body. For example, with 1000
                    // bytes decoded, high part 1 and low byte 0x10, the distance is 272 and
                    // copying starts at index 728.
                    offset = body.Count - offset;
                    // Bytes are copied one at a time and appended as they go, so a distance
                    // shorter than the length repeats the most recent bytes. With distance 1 and
                    // length 5, the last byte is written five more times.
                    for (int i = 0; i < count; i++)
                    {
                        body.Add(body[offset + i]);
                    }
                }
                else
                {
                    byte b = (byte)stream.ReadUnsigned8();
                    if (version == 12 || version == 15)
                    {
                        // For versions 12 and 15 each literal is XORed with the count of bits
                        // still available in the bit reader at that moment, so the order of bit
                        // reads and byte reads affects the decoded value.
                        b ^= (byte)stream.BitstreamBitsAvailable;
                    }
                    body.Add(b);
                }
            }

            body.AddRange(extraStart);

            // Collects relocation entries in MZ table layout, four bytes each: offset low, offset
            // high, segment low, segment high.
            List<byte> reloc = new List<byte>();

            // In version 5 each group starts with a one-byte count and a two-byte segment,
            // followed by that many two-byte offsets; a zero count ends the list. For example,
            // count 2 with segment bytes 0x10 0x00 yields two entries in segment 0x0010.
            if (version == 5)
            {
                long numReloc = stream.ReadUnsigned8();
                while (numReloc != 0)
                {
                    byte segmentLow = (byte)stream.ReadUnsigned8();
                    byte segmentHigh = (byte)stream.ReadUnsigned8();
                    for (int i = 0; i < numReloc; i++)
                    {
                        reloc.Add((byte)stream.ReadUnsigned8());
                        reloc.Add((byte)stream.ReadUnsigned8());
                        reloc.Add(segmentLow);
                        reloc.Add(segmentHigh);
                    }
                    numReloc = stream.ReadUnsigned8();
                }
            }
            else if (version == 12 || version == 15)
            {
                // Versions 12 and 15 give a two-byte count per group and no segment. The segment
                // starts at 0 and grows by 0xFFF for each following group. The loop stops once ten
                // or fewer bytes remain, and those last ten bytes are read later as header words.
                int segment = 0;
                long numReloc = stream.ReadUnsigned16();
                while (stream.BytesRemaining > 10)
                {
                    for (int i = 0; i < numReloc; i++)
                    {
                        reloc.Add((byte)stream.ReadUnsigned8());
                        reloc.Add((byte)stream.ReadUnsigned8());
                        reloc.Add((byte)(segment & 0xFF));
                        reloc.Add((byte)(segment >> 8));
                    }

                    numReloc = stream.ReadUnsigned16();
                    segment += 0xFFF;
                }
            }

            // Zero bytes needed to round the header plus the relocation table up to a boundary.
            // The boundary is 512 bytes for version 5, whose header is 0x3E bytes, and 16 bytes
            // for 12 and 15, whose header is 0x1C bytes. An exact multiple gives 0 rather than a
            // full block.
            int padding = 0;
            if (version == 5)
            {
                padding = 0x200 - (0x3E + reloc.Count) % 0x200;
                if (padding == 0x200)
                {
                    padding = 0;
                }
            }
            else if (version == 12 || version == 15)
            {
                // With 8 relocations (32 bytes), 0x1C + 32 = 60, and 60 % 16 = 12, so 4 padding
                // bytes make a 64-byte header.
                padding = 0x10 - (0x1C + reloc.Count) % 0x10;
                if (padding == 0x10)
                {
                    padding = 0;
                }
            }

            DataStreamMemory outputStream = new DataStreamMemory();

            // 'M','Z' signature of a DOS executable.
            outputStream.WriteUnsigned8(0x4D);
            outputStream.WriteUnsigned8(0x5A);
            if (version == 5)
            {
                // Version 5 copies the remaining 0x3C header bytes unchanged from offset 0x50 of
                // the input, so its page and relocation fields come from the input rather than
                // being recomputed.
                stream.Seek(0x50, System.IO.SeekOrigin.Begin);

                byte[] hdr = stream.ReadBytes(0x3C);
                outputStream.WriteBytes(hdr);
            }
            else if (version == 12 || version == 15)
            {
                // MZ size fields are computed here. Continuing the 64-byte header example with a
                // 1000-byte body, the total is 1064, so the last page holds 40 bytes and the page
                // count is 2, rounded up to 3. The relocation count of 8 and the header size of 4
                // paragraphs follow.
                int hdrSize = 0x1C + reloc.Count + padding;
                int lastPageBytes = (hdrSize + body.Count) % 0x200;
                outputStream.WriteUnsigned16((ushort)lastPageBytes);
                int pages = (hdrSize + body.Count) / 0x200;
                if (lastPageBytes != 0)
                {
                    pages++;
                }
                outputStream.WriteUnsigned16((ushort)pages);

                outputStream.WriteUnsigned16((ushort)(reloc.Count / 4));
                outputStream.WriteUnsigned16((ushort)(hdrSize / 0x10));
                // Minimum extra memory in paragraphs: the configured extra, plus the input's
                // paragraphs after its header, minus the body's paragraphs. For example, a
                // 0x3000-byte input with 2 header paragraphs, a 10000-byte body and 100 extra
                // gives 100 + 766 - 625 = 241.
                long minalloc = minExtraParagraphs + (stream.Size - table.GetOrThrowInt("headerParagraphs") * 0x10) / 0x10 - body.Count / 0x10;
                outputStream.WriteUnsigned16((ushort)minalloc);

                // The last ten bytes of the input supply the remaining header words. In MZ field
                // order, the three read here fill the maximum-allocation, stack segment and stack
                // pointer fields.
                stream.Seek(-10, System.IO.SeekOrigin.End);
                outputStream.WriteUnsigned16((ushort)stream.ReadUnsigned16());
                outputStream.WriteUnsigned16((ushort)stream.ReadUnsigned16());
                outputStream.WriteUnsigned16((ushort)stream.ReadUnsigned16());

                // Version 12 writes a zero checksum, then the two remaining trailing words become
                // the entry-point offset and segment, followed by the relocation table offset and
                // a zero overlay number.
                if (version == 12)
                {
                    outputStream.WriteUnsigned16(0); // checksum
                    outputStream.WriteUnsigned16((ushort)stream.ReadUnsigned16());
                    outputStream.WriteUnsigned16((ushort)stream.ReadUnsigned16());

                    outputStream.WriteUnsigned16(0x1C); // relocation table location
                    outputStream.WriteUnsigned16(0); // always zero
                }
                else if (version == 15)
                {
                    // Version 15 copies the checksum word, then points the entry at the start of
                    // extraStart. The offset is the remainder and the segment the quotient of that
                    // body position divided by 16. For example, a 1017-byte body ending in the 17
                    // appended bytes gives position 1000, so offset 8 and segment 62.
                    outputStream.WriteUnsigned16((ushort)stream.ReadUnsigned16()); // checksum


                    outputStream.WriteUnsigned16((ushort)((body.Count - extraStart.Length) % 0x10));
                    outputStream.WriteUnsigned16((ushort)((body.Count - extraStart.Length) / 0x10));

                    outputStream.WriteUnsigned16(0x1C); // relocation table location

                    // The last trailing word goes into the overlay-number field.
                    outputStream.WriteUnsigned16((ushort)stream.ReadUnsigned16());
                }
            }

            // For versions 12 and 15 the relocation table sits right after the 0x1C-byte header,
            // matching the 0x1C written above as its location.
            outputStream.WriteBytes(reloc.ToArray());
            for (int i = 0; i < padding; i++)
            {
                outputStream.WriteUnsigned8(0);
            }

            // The body starts at the padded header boundary, which the header-size field written
            // earlier points to.
            outputStream.WriteBytes(body.ToArray());
            // Only the third Result slot is filled, with the output stream.
            return new ICodec.Result(null, null, outputStream, null);
        }
    }
}
