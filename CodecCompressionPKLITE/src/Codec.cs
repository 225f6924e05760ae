using System;
using System.Collections.Generic;
using System.Linq;
using WombatCommon;
using WombatCommon.Codec;

namespace CodecCompressionPKLITE
{
    public class Codec : WombatCommon.Codec.ICodecAssembly
    {
        public string GetName()
        {
            return "PKLITE";
        }

        public HashSet<string> GetImplement()
        {
            return new HashSet<string>();
        }

        /// <summary>
        /// Reads a prefix code of 1 to 10 bits for the high byte of a match distance. A leading 1
        /// bit gives 0 from a single bit, and larger values take longer codes, up to 31.
        /// </summary>
        public int GetLength2(DataStreamBase stream)
        {
            int length2;

            if (stream.ReadBit16L(true) == 0)
            {
                if (stream.ReadBit16L(true) == 0)
                {
                    if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            length2 = 1;
                        }
                        else
                        {
                            length2 = 2;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            length2 = 3;
                        }
                        else
                        {
                            length2 = 4;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        length2 = 5;
                    }
                    else
                    {
                        length2 = 6;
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
                                length2 = 7;
                            }
                            else
                            {
                                length2 = 8;
                            }
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            length2 = 9;
                        }
                        else
                        {
                            length2 = 10;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            length2 = 11;
                        }
                        else
                        {
                            length2 = 12;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        length2 = 13;
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        length2 = 14;
                    }
                    else
                    {
                        length2 = 15;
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
                                length2 = 16;
                            }
                            else
                            {
                                length2 = 17;
                            }
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            length2 = 18;
                        }
                        else
                        {
                            length2 = 19;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            length2 = 20;
                        }
                        else
                        {
                            length2 = 21;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        length2 = 22;
                    }
                    else
                    {
                        length2 = 23;
                    }
                }
                else if (stream.ReadBit16L(true) == 0)
                {
                    if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            length2 = 24;
                        }
                        else
                        {
                            length2 = 25;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        length2 = 26;
                    }
                    else
                    {
                        length2 = 27;
                    }
                }
                else if (stream.ReadBit16L(true) == 0)
                {
                    if (stream.ReadBit16L(true) == 0)
                    {
                        length2 = 28;
                    }
                    else
                    {
                        length2 = 29;
                    }
                }
                else if (stream.ReadBit16L(true) == 0)
                {
                    length2 = 30;
                }
                else
                {
                    length2 = 31;
                }
            }
            else
            {
                length2 = 0;
            }

            return length2;
        }

        public ICodec.Result Run(DataStreamBase stream, SymbolTable table, List<ICodec.Result> resultsList)
        {
            List<byte> outputCrypt = new List<byte>();
            byte[] extraStart = new byte[] { };

            int version = table.GetOrThrowInt("pklite-version");
            int minExtraParagraphs = table.GetOrThrowInt("minExtraParagraphs");
            if (version == 15)
            {
                DataStreamMemory clearStream = new DataStreamMemory(618);
                // The buffer is zero-filled first so that it is already 620 bytes long and the
                // backward writes below only overwrite existing words.
                for (int i = 0; i < 310; i++)
                {
                    clearStream.WriteUnsigned16(0);
                }
                // The key-protected block is decoded from its last word towards its first, because
                // each word is XORed with the encoded word that follows it; the chain starts from
                // a fixed key.
                clearStream.Seek(-2, System.IO.SeekOrigin.End);
                stream.Seek(0x312, System.IO.SeekOrigin.Begin);
                ushort key = (ushort)0x127E;
                for (int i = 0; i < 310; i++)
                {
                    ushort newKey = (ushort)stream.ReadUnsigned16();
                    clearStream.WriteUnsigned16((ushort)(newKey ^ key));
                    key = newKey;
                    // After the final word both positions stay where they are, so nothing is
                    // seeked to before the start of either stream.
                    if (i != 309)
                    {
                        clearStream.Seek(-4, System.IO.SeekOrigin.Current);
                        stream.Seek(-4, System.IO.SeekOrigin.Current);
                    }
                }

                // For version 15 these bytes are appended after the unpacked image; the header
                // written below records the image length without them.
                extraStart = new byte[] {
                    0xC7, 0x06, 0x5C, 0x00, 0x50, 0x4B, 0x8C, 0xD8,
                    0x05, 0x10, 0x00, 0x50, 0xB8, 0x00, 0x00, 0x50,
                    0xCB
                };
            }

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

            // The loop runs until the input is spent and no buffered bits remain, unless the 0xFF
            // end marker stops it earlier.
            while (!(stream.Position >= stream.Size && stream.BitstreamBitsAvailable <= 0))
            {
                if (stream.ReadBit16L(true) != 0)
                {
                    int count2 = 0;
                    if (stream.ReadBit16L(true) == 1)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 2;
                        }
                        else
                        {
                            count2 = 3;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 4;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 5;
                        }
                        else
                        {
                            count2 = 6;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 7;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 8;
                        }
                        else
                        {
                            count2 = 9;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 10;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 11;
                        }
                        else
                        {
                            count2 = 12;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            long x = stream.ReadUnsigned8();
                            // An extended count byte of 0xFE is a marker with no copy, and 0xFF
                            // ends the compressed data; any other value gives a count of 25 to
                            // 278.
                            if (x == 0xFE)
                            {
                                continue;
                            }
                            else if (x == 0xFF)
                            {
                                break;
                            }
                            count2 = 25 + (int)x;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 13;
                        }
                        else
                        {
                            count2 = 14;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 15;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 16;
                        }
                        else
                        {
                            count2 = 17;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 18;
                        }
                        else if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 19;
                        }
                        else
                        {
                            count2 = 20;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        if (stream.ReadBit16L(true) == 0)
                        {
                            count2 = 21;
                        }
                        else
                        {
                            count2 = 22;
                        }
                    }
                    else if (stream.ReadBit16L(true) == 0)
                    {
                        count2 = 23;
                    }
                    else
                    {
                        count2 = 24;
                    }

                    int offset = 0;

                    if (count2 != 2)
                    {
                        // The prefix code gives the high byte of the distance, 0 to 31, and the
                        // next stream byte gives the low byte; high 3 and low 0x10 make a distance
                        // of 0x310. Two-byte matches skip the high part, so their distance is at
                        // most 255.
                        offset += GetLength2(stream) << 8;
                    }

                    offset = (int)(offset + stream.ReadUnsigned8());
                    // The match source is measured back from the current end of the output; an
                    // offset larger than the output so far makes the index negative and the copy
                    // throws.
                    offset = outputCrypt.Count - offset;
                    for (int i = 0; i < count2; i++)
                    {
                        // Bytes are copied one at a time so a match may overlap the bytes it is
                        // producing, as when the distance is smaller than the count; with distance
                        // 1 and count 5 the last byte is repeated five times.
                        outputCrypt.Add(outputCrypt[offset + i]);
                    }
                }
                else
                {
                    byte b = (byte)stream.ReadUnsigned8();
                    if (version == 12 || version == 15)
                    {
                        // For these versions each literal is XORed with the count of bits left in
                        // the current 16-bit bit buffer, so this must be read after the flag bits
                        // have been taken and before any further bit read.
                        b ^= (byte)stream.BitstreamBitsAvailable;
                    }
                    outputCrypt.Add(b);
                }
            }

            outputCrypt.AddRange(extraStart);

            List<byte> reloc = new List<byte>();

            // Version 5 stores groups as a count byte followed by a two-byte segment and then that
            // many two-byte offsets; a count of zero ends the table.
            if (version == 5)
            {
                long numReloc = stream.ReadUnsigned8();
                while (numReloc != 0)
                {
                    byte segment = (byte)stream.ReadUnsigned8();
                    byte segment2 = (byte)stream.ReadUnsigned8();
                    for (int i = 0; i < numReloc; i++)
                    {
                        reloc.Add((byte)stream.ReadUnsigned8());
                        reloc.Add((byte)stream.ReadUnsigned8());
                        reloc.Add(segment);
                        reloc.Add(segment2);
                    }
                    numReloc = stream.ReadUnsigned8();
                }
            }
            else if (version == 12 || version == 15)
            {
                int segment = 0;
                long numReloc = stream.ReadUnsigned16();
                // Versions 12 and 15 store groups as a 16-bit count and offsets only, and the
                // segment rises by 0xFFF paragraphs per group. The last 10 bytes of the stream
                // hold header words, so reading stops before them.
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

            int offset3 = 0;
            if (version == 5)
            {
                // Pads the version 5 header, 0x3E bytes plus the table, to a multiple of 512
                // bytes; 0x3E plus 8 table bytes needs 0x1BA bytes of padding, and an exact fit
                // gives 0 instead of 0x200.
                offset3 = 0x200 - (0x3E + reloc.Count) % 0x200;
                if (offset3 == 0x200)
                {
                    offset3 = 0;
                }
            }
            else if (version == 12 || version == 15)
            {
                // Pads the 0x1C-byte header plus the table to a whole paragraph; 0x1C plus 12
                // bytes is 40, so 8 bytes of padding are added.
                offset3 = 0x10 - (0x1C + reloc.Count) % 0x10;
                if (offset3 == 0x10)
                {
                    offset3 = 0;
                }
            }

            DataStreamMemory outputStream = new DataStreamMemory();

            outputStream.WriteUnsigned8(0x4D);
            outputStream.WriteUnsigned8(0x5A);
            if (version == 5)
            {
                // Version 5 copies the rest of its header, 0x3C bytes, from offset 0x50 of the
                // packed file instead of building it.
                stream.Seek(0x50, System.IO.SeekOrigin.Begin);

                byte[] hdr = stream.ReadBytes(0x3C);
                outputStream.WriteBytes(hdr);
            }
            else if (version == 12 || version == 15)
            {
                int hdrSize = 0x1C + reloc.Count + offset3;
                // The file length is stored as the byte count in the last 512-byte page and the
                // number of pages rounded up; a total of 0x500 gives 0x100 and 3.
                int modulo = (hdrSize + outputCrypt.Count) % 0x200;
                outputStream.WriteUnsigned16((ushort)modulo);
                int btot = (hdrSize + outputCrypt.Count) / 0x200;
                if (modulo != 0)
                {
                    btot++;
                }
                outputStream.WriteUnsigned16((ushort)btot);

                outputStream.WriteUnsigned16((ushort)(reloc.Count / 4));
                int header = hdrSize / 0x10;
                outputStream.WriteUnsigned16((ushort)header);
                // The minimum allocation is the requested extra paragraphs plus the packed body's
                // size in paragraphs, minus the unpacked size in paragraphs. The cast keeps only
                // the low 16 bits, so a negative or oversized result wraps.
                long minalloc = minExtraParagraphs + (stream.Size - table.GetOrThrowInt("headerParagraphs") * 0x10) / 0x10 - outputCrypt.Count / 0x10;
                outputStream.WriteUnsigned16((ushort)minalloc);

                // The last 10 bytes of the packed file hold the original stack and entry values,
                // in the order the header fields follow.
                stream.Seek(-10, System.IO.SeekOrigin.End);

                ushort l1, l2, l3;
                l1 = (ushort)stream.ReadUnsigned16();
                outputStream.WriteUnsigned16(l1);
                l2 = (ushort)stream.ReadUnsigned16();
                outputStream.WriteUnsigned16(l2);
                l3 = (ushort)stream.ReadUnsigned16();
                outputStream.WriteUnsigned16(l3);

                if (version == 12)
                {
                    outputStream.WriteUnsigned16(0); // checksum
                    l1 = (ushort)stream.ReadUnsigned16();
                    outputStream.WriteUnsigned16(l1);
                    l2 = (ushort)stream.ReadUnsigned16();
                    outputStream.WriteUnsigned16(l2);

                    outputStream.WriteUnsigned16(0x1C); // relocation table location
                    outputStream.WriteUnsigned16(0); // always zero
                }
                else if (version == 15)
                {
                    l1 = (ushort)stream.ReadUnsigned16();
                    outputStream.WriteUnsigned16(l1); // checksum


                    // The entry offset and segment point just past the unpacked image, at the
                    // appended start bytes.
                    outputStream.WriteUnsigned16((ushort)((outputCrypt.Count - extraStart.Length) % 0x10));
                    outputStream.WriteUnsigned16((ushort)((outputCrypt.Count - extraStart.Length) / 0x10));

                    outputStream.WriteUnsigned16(0x1C); // relocation table location

                    l1 = (ushort)stream.ReadUnsigned16();
                    outputStream.WriteUnsigned16(l1);
                }
            }

            outputStream.WriteBytes(reloc.ToArray());
            for (int i = 0; i < offset3; i++)
            {
                outputStream.WriteUnsigned8(0);
            }

            outputStream.WriteBytes(outputCrypt.ToArray());
            return new ICodec.Result(null, null, outputStream, null);
        }
    }
}
