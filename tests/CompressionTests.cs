using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace Wombat.Tests
{
	public class CompressionTests : WaffleTest
	{
		/// <summary>
		/// Runs compressed "codec" after the declarations and returns the stream it gives, handed
		/// out through the text codec.
		/// </summary>
		byte[] Decompress(string declarations, string codec, byte[] data)
		{
			var run = RunFormat(declarations + "\ncompressed \"" + codec + "\"\ntext", data);
			Assert.Null(run.Error);
			return ReadAll(run.CodecResults.Single().DataStream);
		}

		/// <summary>
		/// Packs a string of 0s and 1s into bytes, each byte filled from its low bit.
		/// </summary>
		static byte[] Pack(string bits)
		{
			bits = bits.Replace(" ", "");
			var bytes = new byte[(bits.Length + 7) / 8];
			for (int i = 0; i < bits.Length; i++)
				if (bits[i] == '1')
					bytes[i / 8] |= (byte)(1 << (i % 8));
			return bytes;
		}

		/// <summary>
		/// A value's bits, lowest first.
		/// </summary>
		static string Low(int value, int count)
		{
			return new string(Enumerable.Range(0, count).Select(i => (value >> i & 1) == 1 ? '1' : '0').ToArray());
		}

		static byte[] Ascii(string text)
		{
			return Encoding.ASCII.GetBytes(text);
		}

		[Fact]
		public void HuffmanWalksItsTableForAGivenOrInlineSize()
		{
			// Root node 0xFE: bit 0 gives 'a', bit 1 links to node 0, whose bits give 'b' and 'c'.
			const string table = "huff-table: [](1020)\nhuff-table[1016] = 0x61\nhuff-table[1019] = 1\nhuff-table[0] = 0x62\nhuff-table[2] = 0x63";
			byte[] codes = Pack("0 10 11 0");

			Assert.Equal(Ascii("abca"), Decompress(table + "\ndecompressed-size: 4", "Huffman", codes));
			Assert.Equal(Ascii("abc"), Decompress(table + "\nuse-inline-expanded-size: 1", "Huffman", Bytes(3, 0, 0, 0).Concat(codes).ToArray()));
		}

		[Fact]
		public void LzssCopiesLiteralsAndOverlappingReferences()
		{
			// Flags low bit first: four literals, then length 7 from 2 back, over the bytes it writes.
			Assert.Equal(Ascii("abcdcdcdcdc"), Decompress("decompressed-size: 11", "LZSS", Bytes(0x0F, 'a', 'b', 'c', 'd', 2, 0x50)));

			var error = Assert.Throws<TargetInvocationException>(() => Decompress("decompressed-size: 3", "LZSS", Bytes(0x00, 1, 0)));
			Assert.IsType<InvalidDataException>(error.InnerException);
		}

		[Fact]
		public void PkwareDecodesLiteralsCopiesAndTheEndCode()
		{
			// Codec 0: flag 0 and eight plain bits a literal; a copy of 3 (code 11) from offset code
			// 11 and low bits 2, 3 back; then the end code, after which nothing is read.
			string copyAndEnd = "1 11 11" + Low(2, 4) + " 1 000000011111111";
			byte[] plain = Pack("0" + Low('A', 8) + "0" + Low('B', 8) + "0" + Low('C', 8) + copyAndEnd + "0" + Low('Z', 8));
			Assert.Equal(Ascii("ABCABC"), Decompress("", "PKWARE", Bytes(0, 4).Concat(plain).ToArray()));

			// Any other codec byte reads literals through the literal table: 1111 is ' ', 11100 'a'.
			byte[] coded = Pack("0 1111 0 11100" + copyAndEnd.Replace(Low(2, 4), Low(1, 4)));
			Assert.Equal(Ascii(" a a "), Decompress("", "PKWARE", Bytes(1, 4).Concat(coded).ToArray()));
		}

		/// <summary>
		/// A packed program with the compressed body at the offset its version reads from: three
		/// literals, a copy of 3 from 3 back and the end code.
		/// </summary>
		static byte[] Pklite(int bodyAt, bool xor, params int[] rest)
		{
			var data = new byte[bodyAt];
			for (int i = 0x50; i < 0x8C; i++)
				data[i] = (byte)i;
			int k = xor ? 1 : 0;
			return data.Concat(Bytes(0xF8, 0x0E, 'A' ^ 15 * k, 'B' ^ 14 * k, 'C' ^ 13 * k, 3, 0xFF)).Concat(Bytes(rest)).ToArray();
		}

		[Fact]
		public void PkliteVersionsFiveAndFifteenRebuildTheProgram()
		{
			// Version 5: one relocation group of one entry, then the header copied from 0x50 and
			// padded to 512 bytes.
			byte[] five = Decompress("pklite-version: 5\nminExtraParagraphs: 0", "PKLITE", Pklite(0x320, false, 1, 0x01, 0x00, 0x10, 0x00, 0));
			Assert.Equal(0x206, five.Length);
			Assert.Equal(Bytes('M', 'Z').Concat(Enumerable.Range(0x50, 0x3C).Select(i => (byte)i)).Concat(Bytes(0x10, 0x00, 0x01, 0x00)).ToArray(), five.Take(0x42).ToArray());
			Assert.Equal(Ascii("ABCABC"), five.Skip(0x200).ToArray());

			// Version 15: literals XORed, the start-up bytes appended and the entry point set to them.
			byte[] fifteen = Decompress("pklite-version: 15\nminExtraParagraphs: 0\nheaderParagraphs: 2", "PKLITE", Pklite(0x320, true, 0, 0, 0x11, 0x11, 0x22, 0x22, 0x33, 0x33, 0x44, 0x44, 0x55, 0x55));
			Assert.Equal(Bytes(0x11, 0x11, 0x22, 0x22, 0x33, 0x33, 0x44, 0x44, 6, 0, 0, 0, 0x1C, 0, 0x55, 0x55), fifteen.Skip(0x0C).Take(16).ToArray());
			Assert.Equal(Ascii("ABCABC"), fifteen.Skip(0x20).Take(6).ToArray());
			Assert.Equal(Bytes(0xC7, 0x06, 0x5C, 0x00), fifteen.Skip(0x26).Take(4).ToArray());
			Assert.Equal(0x20 + 6 + 17, fifteen.Length);
		}
	}
}
