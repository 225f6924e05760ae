using System.Linq;
using System.Text;
using Xunit;

namespace Wombat.Tests
{
	public class ArchiveTests : WaffleTest
	{
		/// <summary>
		/// Detects and unpacks the archive; returns its entries' names and bytes, folders as
		/// "folder/name".
		/// </summary>
		string[] Unpack(string script, string name, byte[] data)
		{
			var archive = Detect(Compile(script), name, data);
			Assert.True(archive.WUID.IsArchive);
			archive.ExpandArchive();
			Assert.Null(archive.ArchiveError);
			return archive.Children.SelectMany(c => c.FolderName == null ? new[] { c } : c.Children.ToArray())
				.Select(c => (c.Parent.FolderName == null ? "" : c.Parent.FolderName + "/") + c.DataSource.Name + "=" + string.Join(",", ReadAll(c.DataSource.DataStream)))
				.ToArray();
		}

		[Fact]
		public void CountedEntriesTakeMissingOffsetsAndSizesFromTheirNeighbours()
		{
			const string script = @"
file-format ""by-size"" {
	data-start: 4
	unsigned8 count
	file [count] {
		name: ""size"" + count
		unsigned8 size
		count = count - 1
	}
}
";
			Assert.Equal(new[] { "size2=7,8", "size1=9" }, Unpack(script, "a.arc", Bytes(2, 2, 1, 0, 7, 8, 9)));

			const string offsets = @"
file-format ""by-offset"" {
	file [3] : i {
		name: ""Dir/"" + i
		unsigned8 offset
	}
}
";
			Assert.Equal(new[] { "dir/0=10", "dir/1=11,12", "dir/2=13,14" }, Unpack(offsets, "b.arc", Bytes(3, 4, 6, 10, 11, 12, 13, 14)));
		}

		[Fact]
		public void WhileEntriesStopOnTheirConditionAndSkipIfDropsOne()
		{
			const string top = @"
file-format ""top"" {
	unsigned8 left
	file while (left > 0) {
		left = left - 1
		fixed-string(1) name
		unsigned8 offset
		unsigned8 size
		skip-if (size == 0)
	}
}
";
			Assert.Equal(new[] { "a=20", "c=21,22" }, Unpack(top, "top.arc", Bytes(3, 'a', 10, 1, 'b', 10, 0, 'c', 11, 2, 20, 21, 22)));

			// A format chosen for an entry that skip-if then drops is not handed to the next one.
			const string counted = @"
file-format ""counted"" {
	file [3] {
		fixed-string(1) name
		unsigned8 offset
		unsigned8 size
		if (name == ""b"") {
			interpret-as ""counted""
		}
		skip-if (size == 0)
	}
}
";
			var archive = Detect(Compile(counted), "counted.arc", Bytes('a', 9, 1, 'b', 9, 0, 'c', 10, 1, 20, 21));
			archive.ExpandArchive();
			Assert.Equal(new[] { "a", "c" }, archive.Children.Select(c => c.DataSource.Name));
			Assert.All(archive.Children, c => Assert.Null(c.WUID));

			const string bottom = @"
file-format ""bottom"" {
	file {
		fixed-string(1) name
		unsigned8 offset
		unsigned8 size
	} while (size != 0)
}
";
			Assert.Equal(new[] { "x=1", "y=2" }, Unpack(bottom, "bottom.arc", Bytes('x', 9, 1, 'y', 10, 1, 'z', 0, 0, 1, 2)));
		}

		[Fact]
		public void EntriesReadFromAnotherFileOrThroughACodec()
		{
			Open("data.bin", Bytes(50, 51, 52, 53));
			const string script = @"
file-format ""index"" {
	file [2] : i {
		name: ""part"" + i
		filename: ""data.bin""
		unsigned8 offset
		unsigned8 size
	}
	file [1] {
		name: ""packed.txt""
		offset: 4
		size: 6
		decompressed-size: 9
		compressed ""LZSS""
	}
	file [1] {
		name: ""whole""
		filename: ""data.bin""
	}
}
if (file.name like ""*.txt"") {
	file-format ""text"" {
		text
	}
}
if (file.name like ""*.idx"") {
	interpret-as ""index""
}
";
			// LZSS flags, low bit first: three literals, then a reference of length 6 at distance 3.
			Assert.Equal(new[] { "part0=51,52", "part1=50", "packed.txt=" + string.Join(",", Encoding.ASCII.GetBytes("abcabcabc")), "whole=50,51,52,53" },
				Unpack(script, "game.idx", Bytes(1, 2, 0, 1, 0x07, 'a', 'b', 'c', 3, 0x40)));

			var packed = Root.Children.Single(c => c.DataSource.Name == "game.idx").Children[2];
			Assert.Equal("text", packed.WUID.m_WUID);
		}
	}
}
