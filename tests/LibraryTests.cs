using System.Linq;
using Xunit;

namespace Wombat.Tests
{
	public class LibraryTests : WaffleTest
	{
		[Fact]
		public void CompiledScriptDetectsAFileAndDecodesItsImage()
		{
			var module = Compile(@"
if (file.name like ""*.img"") {
	file-format ""raw-image"" {
		unsigned8 width
		unsigned8 height
		image {
			format: ""I8""
			palette: [0, 0, 0, 255, 0, 0, 0, 255, 0]
		}
	}
}
");
			var viewable = Detect(module, "pic.img", Bytes(2, 1, 1, 2));
			Assert.Equal("raw-image", viewable.WUID.m_WUID);

			var image = View(viewable).Single(r => r.CodecName == "image");
			Assert.Equal(2L, image.Table.Get("width"));
			Assert.Equal(1L, image.Table.Get("height"));
			// Blue, green, red, alpha for each pixel: palette entry 1 is red, entry 2 green.
			Assert.Equal(Bytes(0, 0, 255, 255, 0, 255, 0, 255), ReadAll(image.DataStream));
		}
	}
}
