/*
 * Decodes a VOC sound stream into raw sample bytes and passes them on as a "sound" result. Run
 * skips the first 26 bytes, then walks typed blocks until a type 0 block or the end of input. Each
 * data block's header updates the shared sFileInfo, and WriteVOCData then copies or ADPCM-decodes
 * that block's payload into one memory stream. Silence blocks add zero bytes and the other handled
 * types are skipped. The channel count, rate and bit depth left in sFileInfo after the last block
 * are published as symbols next to the decoded stream, and the input is returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WombatCommon;
using WombatCommon.Codec;

namespace CodecSoundVOC
{
    public class Codec : ICodecAssembly
    {
        public string GetName()
        {
            return "sound-VOC";
        }

        public HashSet<string> GetImplement()
        {
            return new HashSet<string> { "sound" };
        }

        /// <summary>
        /// Format state gathered from block headers. WriteVOCData reads usFileFormat from it and
        /// Run publishes the rest.
        /// </summary>
        class CFileInfo
        {
            public byte      ucBitsPerSample;        /* Bits per output sample. */
            public byte      ucChannels;             /* Number of channels. */
            public ushort    usFileFormat;           /* File format, 4=PCM-16-bits */
            public ushort    usTimeConstant;         /* Sampling time constant */
            public long      lSamplesPerSeconds;     /* Sampling rate in samples per second. */
        };

        /// <summary>
        /// Replaced at the start of every Run, so values never carry over between inputs. Later
        /// blocks overwrite what earlier blocks set.
        /// </summary>
        CFileInfo sFileInfo;

        /// <summary>
        /// Decodes one 4-bit code. Bit 3 is the sign and the low three bits, shifted left by scale,
        /// are the step. For example, reference 128, scale 2 and code 0x3 give 128 + 12 = 140,
        /// while code 0xB gives 116.
        /// </summary>
        byte decode_ADPCM_4_sample(byte sample, ref byte reference, ref int scale)
        {
            int[] scaleMap = new int[] { -2, -1, 0, 0, 1, 1, 1, 1 };

            if ((sample & 0x08) != 0)
                reference = (byte)Math.Max(0, reference - ((sample & 0x07) << scale));
            else
                reference = (byte)Math.Min(255, reference + ((sample & 0x07) << scale));

            // Scale adapts to the code: magnitudes 0 and 1 shrink it, 4 to 7 grow it, and it stays
            // within 2 to 6. The reference is clamped to 0..255 before the byte cast.
            scale = Math.Max(2, Math.Min(6, scale + scaleMap[sample & 7]));

            return reference;
        }

        /// <summary>
        /// 3-bit variant: bit 2 is the sign and the two low bits are shifted by scale + 1. The
        /// scale table is indexed by the whole code, so codes 4 to 7, the negative ones, grow
        /// scale.
        /// </summary>
        byte decode_ADPCM_3_sample(byte sample, ref byte reference, ref int scale)
        {
            int[] scaleMap = new int[] { -2, -1, 0, 0, 1, 1, 1, 1 };

            if ((sample & 0x04) != 0)
                reference = (byte)Math.Max(0, reference - ((sample & 0x03) << (scale + 1)));
            else
                reference = (byte)Math.Min(255, reference + ((sample & 0x03) << (scale + 1)));

            scale = Math.Max(2, Math.Min(6, scale + scaleMap[sample & 7]));

            return reference;
        }

        /// <summary>
        /// 2-bit variant: bit 1 is the sign and bit 0 is shifted by scale + 2. Codes are at most 3,
        /// so scale can only shrink or stay the same, down to 2.
        /// </summary>
        byte decode_ADPCM_2_sample(byte sample, ref byte reference, ref int scale)
        {
            int[] scaleMap = new int[] { -2, -1, 0, 0, 1, 1, 1, 1 };

            if ((sample & 0x02) != 0)
                reference = (byte)Math.Max(0, reference - ((sample & 0x01) << (scale + 2)));
            else
                reference = (byte)Math.Min(255, reference + ((sample & 0x01) << (scale + 2)));

            scale = Math.Max(2, Math.Min(6, scale + scaleMap[sample & 7]));

            return reference;
        }

        /// <summary>
        /// Writes lLen payload bytes from source as samples. Formats 0 and 4 are copied as they
        /// are. Formats 1 to 3 are ADPCM: the first byte is the starting sample, and each later
        /// byte unpacks, high bits first, into two, three or four output bytes. Other format values
        /// write nothing and leave the payload unread.
        /// </summary>
        void WriteVOCData(DataStreamBase source, int lLen, DataStreamBase result)
        {
            byte[] data = null;
            byte reference;
            int scale;

            switch(sFileInfo.usFileFormat)
            {
                case 0:
                case 4:
                    result.WriteBytes(source.ReadBytes(lLen));
                break;
                case 1:
                    data = source.ReadBytes(lLen);
                    reference = data[0];
                    // Reference and scale carry across every code in this call but restart for
                    // each block.
                    scale = 2;
                    for (int i = 1; i < data.Length; i++)
                    {
                        result.WriteUnsigned8(decode_ADPCM_4_sample((byte)(data[i] >> 4), ref reference, ref scale));
                        result.WriteUnsigned8(decode_ADPCM_4_sample((byte)(data[i] & 0x0F), ref reference, ref scale));
                    }
                break;
                case 2:
                    data = source.ReadBytes(lLen);
                    reference = data[0];
                    scale = 2;
                    for (int i = 1; i < data.Length; i++)
                    {
                        result.WriteUnsigned8(decode_ADPCM_3_sample((byte)((data[i] >> 5) & 7), ref reference, ref scale));
                        result.WriteUnsigned8(decode_ADPCM_3_sample((byte)((data[i] >> 2) & 7), ref reference, ref scale));
                        // Each byte splits 3 + 3 + 2, so its last code goes through the 2-bit
                        // decoder.
                        result.WriteUnsigned8(decode_ADPCM_2_sample((byte)(data[i] & 3), ref reference, ref scale));
                    }
                    break;
                case 3:
                    data = source.ReadBytes(lLen);
                    reference = data[0];
                    scale = 2;
                    for (int i = 1; i < data.Length; i++)
                    {
                        result.WriteUnsigned8(decode_ADPCM_2_sample((byte)((data[i] >> 6) & 3), ref reference, ref scale));
                        result.WriteUnsigned8(decode_ADPCM_2_sample((byte)((data[i] >> 4) & 3), ref reference, ref scale));
                        result.WriteUnsigned8(decode_ADPCM_2_sample((byte)((data[i] >> 2) & 3), ref reference, ref scale));
                        result.WriteUnsigned8(decode_ADPCM_2_sample((byte)(data[i] & 3), ref reference, ref scale));
                    }
                    break;
            }
        }

        /// <summary>
        /// Every data block appends to the same result stream, so the output is all the blocks'
        /// samples joined in file order.
        /// </summary>
        public ICodec.Result Run(DataStreamBase input, SymbolTable symbols, List<ICodec.Result> resultsList)
        {
            DataStreamMemory result = new DataStreamMemory();

            sFileInfo = new CFileInfo();

            // The first 26 bytes are skipped without any check. An input no longer than that
            // yields an empty stream with zero channels, rate and bits.
            input.Seek(26, SeekOrigin.Begin);

            if (input.Position < input.Size)
            {
                byte blockType;
                int lLen;
                do
                {
                    blockType = input.ReadByte();

                    lLen = 0;

                    // Block types not listed below consume only their type byte.
                    switch (blockType)
                    {
                        case 1: // Voice Data
                            lLen = (int)input.ReadUnsigned24();
                            // The 24-bit length includes the time-constant and format bytes, so 2
                            // is taken off to get the payload size.
                            lLen -= 2;
                            sFileInfo.usTimeConstant = input.ReadByte();
                            sFileInfo.usFileFormat = input.ReadByte();
                            sFileInfo.ucBitsPerSample = 8;
                            sFileInfo.ucChannels = 1;
                            // The rate is 1000000 / (256 - time constant), so 156 gives 1000000 /
                            // 100 = 10000. The modulo keeps the divisor between 1 and 256.
                            sFileInfo.lSamplesPerSeconds = 1000000 / (256 - (sFileInfo.usTimeConstant % 256));

                            WriteVOCData(input, lLen, result);
                            break;
                        case 2: // Voice Data Continuation                       
                            lLen = (int)input.ReadUnsigned24();
                            WriteVOCData(input, lLen, result);
                            break;

                        case 3: // silence
                            lLen = (int)input.ReadUnsigned24();
                            long samples = input.ReadUnsigned16();
                            byte timeConstant = input.ReadByte();
                            // One zero byte is written per sample, count + 1 of them, so 99 gives
                            // 100 bytes. The length and time constant are read only to step past
                            // them.
                            int count = (int)(samples + 1);
                            for(int i = 0; i < count; i++)
                                result.WriteUnsigned8(0x00);
                            break;

                        case 4: // Marker
                            input.Seek(5, SeekOrigin.Current);
                        break;

                        case 5: // Text
                            lLen = (int)input.ReadUnsigned24();
                            input.Seek(lLen, SeekOrigin.Current);
                        break;

                        case 6: // Repeat Data
                            input.Seek(5, SeekOrigin.Current);
                        break;

                        case 7: // End Repeat
                            input.Seek(3, SeekOrigin.Current);
                        break;
                        case 8: // 8-bit Extended Voice Data Info
                            input.Seek(3, SeekOrigin.Current);
                            // Only the high byte of this 16-bit value is kept, by the shift
                            // further down. For example, 0xD414 becomes 212, which gives 1000000 /
                            // 44 = 22727 samples per second.
                            sFileInfo.usTimeConstant = (ushort)input.ReadUnsigned16();
                            sFileInfo.usFileFormat = input.ReadByte();
                            sFileInfo.ucChannels = input.ReadByte();
                            // The header of the following block is read in place. Its type
                            // replaces blockType, so a 0 here ends the loop. Its length less 2,
                            // after two more skipped bytes, sizes the payload, which is decoded
                            // with this block's format.
                            blockType = input.ReadByte();
                            lLen = (int)input.ReadUnsigned24();
                            lLen -= 2;
                            input.Seek(2, SeekOrigin.Current);
                            sFileInfo.ucBitsPerSample = (byte)((sFileInfo.usFileFormat == 4) ? 16 : 8);
                            // The stored channel byte counts from zero, so 0 means one channel.
                            sFileInfo.ucChannels += 1;
                            sFileInfo.usTimeConstant >>= 8;
                            sFileInfo.lSamplesPerSeconds = 1000000 / (256 - (sFileInfo.usTimeConstant % 256));
                            WriteVOCData(input, lLen, result);
                            break;
                        case 9: // Extended Voice Data
                            lLen = (int)input.ReadUnsigned24();
                            // Twelve header bytes follow the length: 4 for rate, 1 for bits, 1 for
                            // channels, 2 for format and 4 reserved.
                            lLen -= 12;
                            sFileInfo.lSamplesPerSeconds = input.ReadUnsigned32();
                            sFileInfo.ucBitsPerSample = input.ReadByte();
                            sFileInfo.ucChannels = input.ReadByte();
                            sFileInfo.usFileFormat = (ushort)input.ReadUnsigned16();
                            input.Seek(4, SeekOrigin.Current); // reserved

                            WriteVOCData(input, lLen, result);
                            break;
                    }
                }
                while ((blockType != 0) && (input.Position < input.Size));
            }

            // Only the final values in sFileInfo are published, so when a file's blocks change
            // format, its last data block describes all the output.
            SymbolTable addSymbols = symbols.CloneAllNoRootUnflattenedNoFile();
            addSymbols.Add("channels", (long)sFileInfo.ucChannels);
            addSymbols.Add("samples-per-second", sFileInfo.lSamplesPerSeconds);
            addSymbols.Add("bits-per-sample", (long)sFileInfo.ucBitsPerSample);
            result.Seek(0, SeekOrigin.Begin);
            resultsList.Add(new ICodec.Result("sound", addSymbols, result, null));

            return new ICodec.Result(null, null, input, null);
        }
    }
}
