using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using WombatCommon;
using WombatCommon.Codec;
using Xunit;

namespace Wombat.Tests
{
	public class ExportTests : WaffleTest
	{
		const string Script = @"
if (file.name like ""*.dat"") {
	file-format ""test-archive"" {
		unsigned8 count
		file [count] {
			fixed-string(12) name
			unsigned16 offset
			unsigned16 size
		}
	}
}
if (file.name like ""*.img"") {
	file-format ""test-image"" {
		unsigned8 width
		unsigned8 height
		image {
			format: ""I8""
			palette: [0, 0, 0, 255, 0, 0, 0, 0, 255]
		}
	}
}
if (file.name like ""*.txt"") {
	file-format ""test-text"" {
		text
	}
}
if (file.name like ""*.inf"") {
	file-format ""test-info"" {
		unsigned8 lvl
		unsigned8 lv
		property-list {
			level: lvl
			lives: lv
		}
	}
}
if (file.name like ""*.scr"") {
	file-format ""test-screen"" {
		b800-text
	}
}
";

		static byte[] Archive(params KeyValuePair<string, byte[]>[] entries)
		{
			var data = new List<byte> { (byte)entries.Length };
			int offset = 1 + entries.Length * 16;
			foreach (var e in entries)
			{
				data.AddRange(Encoding.ASCII.GetBytes(e.Key.PadRight(12, '\0')));
				data.AddRange(new[] { (byte)offset, (byte)(offset >> 8), (byte)e.Value.Length, (byte)(e.Value.Length >> 8) });
				offset += e.Value.Length;
			}
			foreach (var e in entries)
				data.AddRange(e.Value);
			return data.ToArray();
		}

		static KeyValuePair<string, byte[]> Entry(string name, byte[] data)
		{
			return new KeyValuePair<string, byte[]>(name, data);
		}

		[Fact]
		public void ArchiveExportsEachEntryThroughItsFinalCodecIntoFolders()
		{
			var module = Compile(Script);
			var screen = new byte[4000];
			for (int i = 0; i < 2000; i++)
			{
				screen[i * 2] = (byte)' ';
				screen[i * 2 + 1] = (byte)(i == 1999 ? 0x40 : 0x1F);
			}
			var archive = Detect(module, "test.dat", Archive(
				Entry("a.img", Bytes(2, 1, 1, 2)),
				Entry("readme.txt", Encoding.ASCII.GetBytes("Hello\0\0")),
				Entry("stats.inf", Bytes(3, 5)),
				Entry("screen.scr", screen),
				Entry("pics/b.img", Bytes(1, 1, 2)),
				Entry("blob.bin", Bytes(9, 8, 7))));
			var loose = Detect(module, "notes.xyz", Bytes(1, 2, 3));
			string output = Path.Combine(Dir, "out");

			archive.ExportToDirectory(output);
			loose.ExportToDirectory(output);

			Assert.Null(archive.ArchiveError);
			string root = Path.Combine(output, "test.dat");
			using (var image = new Bitmap(Path.Combine(root, "Images", "a.png")))
			{
				Assert.Equal(new Size(2, 1), image.Size);
				Assert.Equal(Color.FromArgb(255, 255, 0, 0), image.GetPixel(0, 0));
				Assert.Equal(Color.FromArgb(255, 0, 0, 255), image.GetPixel(1, 0));
			}
			using (var image = new Bitmap(Path.Combine(root, "pics", "Images", "b.png")))
				Assert.Equal(Color.FromArgb(255, 0, 0, 255), image.GetPixel(0, 0));
			Assert.Equal("Hello", File.ReadAllText(Path.Combine(root, "Text", "readme.txt")));
			Assert.Equal("3\n5\n", File.ReadAllText(Path.Combine(root, "stats.txt")).Replace("\r\n", "\n"));
			using (var image = new Bitmap(Path.Combine(root, "Text", "screen.png")))
			{
				Assert.Equal(new Size(640, 400), image.Size);
				Assert.Equal(Color.FromArgb(255, 0, 0, 0xA8), image.GetPixel(3, 3));
				Assert.Equal(Color.FromArgb(255, 0xA8, 0, 0), image.GetPixel(636, 396));
			}
			Assert.Equal(Bytes(9, 8, 7), File.ReadAllBytes(Path.Combine(root, "blob.bin")));
			Assert.Equal(Bytes(1, 2, 3), File.ReadAllBytes(Path.Combine(output, "notes.xyz")));
			Assert.DoesNotContain(Directory.GetFileSystemEntries(Dir), p => p.Contains("\\"));
		}

		[Fact]
		public void TextAndPropertyListsBakeEveryResult()
		{
			var text = (ICodecFinal)CodecRegistry.Get("text");
			var decoded = text.Decode(new DataStreamMemory(Encoding.ASCII.GetBytes("Hi\0")), null, null);
			Assert.Equal("Hi", text.Bake(new List<ICodec.Result> { decoded }).Object);

			// Several lists give a line each, their values apart.
			var run = RunFormat("property-list {\n\ta: 1\n\tb: 2\n}\nproperty-list {\n\ta: 3\n\tb: 4\n}", Bytes(0));
			var baked = (CodecPropertyList.BakedResult)((ICodecFinal)CodecRegistry.Get("property-list")).Bake(run.CodecResults).Object;
			Assert.Equal("1\t2\n3\t4\n", baked.SaveResult.Replace("\r\n", "\n"));
		}

		[Fact]
		public void PaletteSwatchIsOneRowForFewerThanSixteenColours()
		{
			var module = Compile(@"
file-format ""pal"" {
	palette {
		format: ""R6G6B6""
		size: 4
	}
}
");
			var palette = View(Detect(module, "four.pal", Bytes(63, 0, 0, 0, 63, 0, 0, 0, 63, 1, 2, 3))).Single(r => r.CodecName == "palette");

			Assert.Equal(48L, palette.Table.Get("width"));
			Assert.Equal(12L, palette.Table.Get("height"));
			byte[] swatch = ReadAll(palette.DataStream);
			Assert.Equal(48 * 12 * 3, swatch.Length);
			// Blue, green, red per pixel; the fourth swatch's last pixel ends the first row.
			Assert.Equal(Bytes(0, 0, 252), swatch.Take(3).ToArray());
			Assert.Equal(Bytes(12, 8, 4), swatch.Skip(47 * 3).Take(3).ToArray());
		}
	}
}
