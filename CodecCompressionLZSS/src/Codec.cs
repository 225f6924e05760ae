/*
 * Decompresses LZSS input into a buffer sized by the table's "decompressed-size" entry (default 0)
 * and returns it as the result's stream. Each flag byte, read low bit first, marks the next eight
 * tokens as literals (1) or back-references (0).
 */
using System;
using System.Collections.Generic;
using System.IO;


using WombatCommon;
using WombatCommon.Codec;


namespace CodecCompressionLZSS {
	public class Codec : ICodecAssembly {

		public string GetName() => "LZSS";
		public HashSet<string> GetImplement() => new HashSet<string>();

		public ICodec.Result Run(DataStreamBase input, SymbolTable table, List<ICodec.Result> resultsList) {
			var output = new DataStreamMemory();
			int decomprSize = table.GetIntOrDefault("decompressed-size", 0);
			var outBuffer = new byte[decomprSize];
			byte flags = 0x00;
			byte flagsCount = 0;
            int outPosition;

            for (outPosition = 0; ;) {

				// The flag byte is read before the size check, so a trailing flag byte is consumed
				// even when the output is already full.
				if (flagsCount == 0) {
					flags = input.ReadByte();
					flagsCount = 8;
				}
				if (outPosition >= decomprSize) {
					break;
				}

				if ((flags & 0x01) == 0) {
                    ushort back = (ushort)input.ReadUnsigned16();
					// The top four bits give a length of 2 to 17 and the low twelve give the
					// distance, so 0x3005 copies 5 bytes from 5 back.
					UInt16 length = (UInt16)(((back >> 8) >> 4) + 2);
					int position = outPosition - (back & 0xFFF);
					if (position < 0) {
						throw new InvalidDataException("LZSS back-reference points before the start of the output.");
					}

                    // Copying one byte at a time lets overlapping references repeat recent output.
                    for (int i = 0; i < length && outPosition < decomprSize; i++) {
						outBuffer[outPosition++] = outBuffer[position + i];
					}
				} else {
					outBuffer[outPosition++] = input.ReadByte();
				}

				flags >>= 1;
				flagsCount--;
			}

			output.WriteBytes(outBuffer);
			return new ICodec.Result(null, null, output, null);
		}
	}
}
