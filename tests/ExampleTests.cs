using System.IO;
using System.Linq;
using System.Text;
using WombatCommon;
using Xunit;

namespace Wombat.Tests
{
	/// <summary>
	/// The example's steps: the shipped exe-DOS format, then a detection script, then Detect and
	/// ExportToDirectory on one file.
	/// </summary>
	public class ExampleTests : WaffleTest
	{
		static readonly byte[] Tail = Bytes(0x11, 0x11, 0x22, 0x22, 0x33, 0x33, 0x44, 0x44, 0x55, 0x55);

		static byte[] Program(string text, int version, params int[] body)
		{
			var data = new byte[0x2F0];
			data[0] = (byte)'M';
			data[1] = (byte)'Z';
			data[8] = 0x2F;
			data[0x1C] = (byte)version;
			data[0x1D] = 1;
			Encoding.ASCII.GetBytes(text).CopyTo(data, 0x1E);
			return data.Concat(Bytes(body)).Concat(Tail).ToArray();
		}

		string Export(string name, byte[] data, out ViewableObject viewable)
		{
			Compile(File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "formats", "exe-DOS.waffle")));
			var module = Compile("if (file.name like \"*.txt\") { file-format \"text\" { text } }");
			viewable = Detect(module, name, data);
			string output = Path.Combine(Dir, "out");
			viewable.ExportToDirectory(output);
			return Path.Combine(output, name);
		}

		[Fact]
		public void PkliteProgramIsDetectedUnpackedAndExported()
		{
			// Flag bits, low first: three literals, a copy of 3 at distance 3, then the end code.
			// Each literal is XORed with the bits left in the 16-bit flag word.
			byte[] packed = Program("PKLITE", 12, 0xF8, 0x0E, 'A' ^ 15, 'B' ^ 14, 'C' ^ 13, 3, 0xFF, 0, 0);
			ViewableObject viewable;

			byte[] unpacked = File.ReadAllBytes(Export("game.exe", packed, out viewable));

			Assert.IsType<DataSourceRunFunction>(viewable.DataSource);
			Assert.Null(viewable.WUID);
			// A 0x1C-byte header padded to two paragraphs, then the unpacked body.
			Assert.Equal(0x26, unpacked.Length);
			Assert.Equal(Bytes('M', 'Z', 0x26, 0, 1, 0, 0, 0, 2, 0), unpacked.Take(10).ToArray());
			Assert.Equal(Bytes(0x11, 0x11, 0x22, 0x22, 0x33, 0x33, 0, 0, 0x44, 0x44, 0x55, 0x55, 0x1C, 0), unpacked.Skip(0x0C).Take(14).ToArray());
			Assert.Equal(Encoding.ASCII.GetBytes("ABCABC"), unpacked.Skip(0x20).ToArray());
		}

		[Fact]
		public void PlainProgramIsExportedUnchanged()
		{
			byte[] plain = Program("", 0, 0x90, 0xC3);
			ViewableObject viewable;

			Assert.Equal(plain, File.ReadAllBytes(Export("plain.exe", plain, out viewable)));
			Assert.IsType<DataSourceFile>(viewable.DataSource);
		}
	}
}
