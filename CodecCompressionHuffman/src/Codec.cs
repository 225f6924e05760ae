/*
 * Decodes Huffman data using a tree read from the table's huff-table list. Run loads the nodes and
 * takes the output size from a 32-bit stream prefix or from the table. It then walks the tree bit
 * by bit, writing each leaf byte to a memory stream until that size is reached or the input ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WombatCommon;
using WombatCommon.Codec;

namespace CodecCompressionHuffman{
	public class Codec : ICodecAssembly{
		public String GetName(){
			return "Huffman";
		}
		
		public HashSet<String> GetImplement(){
			return new HashSet<String>();
		}
		
		private Node[] nodes = new Node[255];
		private struct Node{
			public UInt16 bit0;
			public UInt16 bit1;
		}
		
		public ICodec.Result Run(DataStreamBase stream, SymbolTable table, List<ICodec.Result> resultsList){
			List<object> inTable = (List<object>)table.GetOrThrow("huff-table");
			for(Int32 i = 0; i < nodes.Length; i++){
				// Each node uses four list entries, which form two little-endian 16-bit links; for
				// example, entries 5 and 1 give link 0x105.
				nodes[i].bit0 = (UInt16)((Int64)inTable[(i * 4) + 0] + ((Int64)inTable[(i * 4) + 1] << 8));
				nodes[i].bit1 = (UInt16)((Int64)inTable[(i * 4) + 2] + ((Int64)inTable[(i * 4) + 3] << 8));
			}
			
			Int32 decompressedSize = 0;
			Int32 compressedSize = 0;
			
			if(table.GetIntOrDefault("use-inline-expanded-size", -1) != -1){
				decompressedSize = (Int32)stream.ReadUnsigned32();
				compressedSize = (Int32)(stream.Size - 4);
			} else{
				decompressedSize = table.GetIntOrDefault("decompressed-size", -1);
				compressedSize = (Int32)stream.Size;
			}
			
			Int64 maxOutput = (Int64)compressedSize * 8;
			Int32 capacity = decompressedSize;
			// Each input bit yields at most one byte, so 10 input bytes with a stated size of 500
			// allocate only 80.
			if(capacity > maxOutput){
				capacity = (Int32)Math.Max(maxOutput, 0);
			}
			
			DataStreamBase outFile = new DataStreamMemory(capacity);
			UInt64 bytesRead = 0;
			UInt64 uncompBytes = 0;
			
			// Node 0xfe, the last of the 255, is the root where each code starts.
			UInt16 index = 0xfe;
			
			Byte inB;
			Byte current = 1;
			UInt16 link;
			do{
				current = 1;
				inB = stream.ReadByte();
				bytesRead++;
				do{
					// Bits are read least significant first, and current becomes 0 after eight
					// shifts, which ends the byte.
					if((inB & current) != 0){
						link = nodes[index].bit1;
					} else {
						link = nodes[index].bit0;
					}
					
					// Links below 0x100 are literal bytes; any other link names a node by its low
					// byte, so 0x1ff gives 255 and is rejected.
					if(link < 0x100){
						outFile.WriteUnsigned8((Byte)link);
						uncompBytes++;
						index = 0xfe;
					} else {
						index = (UInt16)(link & 0xff);
						if(index >= nodes.Length){
							throw new InvalidDataException("Huffman node index out of range");
						}
					}
					
					current <<= 1;
				}while(uncompBytes < (UInt64)decompressedSize && current != 0);
			}while(bytesRead < (UInt64)compressedSize && uncompBytes < (UInt64)decompressedSize);
			
			return new ICodec.Result(null, null, outFile, null);
		}
	}
}
