using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace Wombat.Tests
{
	public class SoundTests : WaffleTest
	{
		const string Script = @"
if (file.name like ""*.pcs"") {
	file-format ""pc-tone"" {
		unsigned16 frequency
		unsigned16 frequency-divisor
		unsigned16 frequency-write-time
		sound-PC-SPEAKER
	}
}
if (file.name like ""*.voc"") {
	file-format ""voc"" {
		sound-VOC
	}
}
";

		/// <summary>
		/// Exports the file and reads back the one WAV it gives.
		/// </summary>
		byte[] ExportWav(string name, byte[] data, out WaveFormat format)
		{
			var viewable = Detect(Compile(Script), name, data);
			string output = Path.Combine(Dir, "out");
			viewable.ExportToDirectory(output);
			using (var reader = new WaveFileReader(Directory.GetFiles(output, "*.wav", SearchOption.AllDirectories).Single()))
			{
				format = reader.WaveFormat;
				var samples = new byte[reader.Length];
				reader.Read(samples, 0, samples.Length);
				return samples;
			}
		}

		static byte[] Voc(params byte[] blocks)
		{
			var header = new List<byte>(System.Text.Encoding.ASCII.GetBytes("Creative Voice File\x1A"));
			header.AddRange(Bytes(0x1A, 0, 0x0A, 0x01, 0x29, 0x11));
			header.AddRange(blocks);
			header.Add(0);
			return header.ToArray();
		}

		[Fact]
		public void PcSpeakerStatementWritesItsSquareWaveOnce()
		{
			WaveFormat format;
			// 44100 / 4 gives a tone of 11025 Hz, four samples a period.
			byte[] samples = ExportWav("tone.pcs", Bytes(4, 0, 0x44, 0xAC, 0xB9, 0x01), out format);

			Assert.Equal(new WaveFormat(44100, 16, 1), format);
			Assert.Equal(2 * 441, samples.Length);
			var values = Enumerable.Range(0, 441).Select(i => (short)(samples[i * 2] | samples[i * 2 + 1] << 8)).ToArray();
			Assert.Equal(Enumerable.Range(0, 441).Select(i => (short)(i % 4 == 1 ? 5000 : -5000)), values);
		}

		[Fact]
		public void VocEightBitBlockGivesItsSamplesOnceAtItsTimeConstantsRate()
		{
			WaveFormat format;
			// Block 1: length 2 + 4, time constant 156 (10000 Hz), format 0; then block 3, a silence
			// of 2 + 1 samples.
			byte[] samples = ExportWav("a.voc", Voc(1, 6, 0, 0, 156, 0, 10, 20, 30, 40, 3, 3, 0, 0, 2, 0, 156), out format);

			Assert.Equal(new WaveFormat(10000, 8, 1), format);
			Assert.Equal(Bytes(10, 20, 30, 40, 0, 0, 0), samples);
		}

		[Fact]
		public void VocSixteenBitExtendedBlockGivesItsSamples()
		{
			WaveFormat format;
			// Block 9: length 12 + 4, 22050 Hz, 16 bits, 1 channel, format 4, 4 reserved bytes.
			byte[] samples = ExportWav("b.voc", Voc(9, 16, 0, 0, 0x22, 0x56, 0, 0, 16, 1, 4, 0, 0, 0, 0, 0, 0x10, 0x27, 0xF0, 0xD8), out format);

			Assert.Equal(new WaveFormat(22050, 16, 1), format);
			Assert.Equal(Bytes(0x10, 0x27, 0xF0, 0xD8), samples);
		}

		[Fact]
		public void VocAdpcmBlockExpandsEachByteToTwoSamples()
		{
			WaveFormat format;
			// Format 1: a reference byte, then two 4-bit steps a byte; step 1 adds and 9 subtracts
			// 1 << 2. The shift starts at 2, and a step of 7 raises it by one for the next step.
			byte[] samples = ExportWav("c.voc", Voc(1, 6, 0, 0, 156, 1, 0x80, 0x01, 0x09, 0x77), out format);

			Assert.Equal(new WaveFormat(10000, 8, 1), format);
			Assert.Equal(Bytes(128, 132, 132, 128, 156, 212), samples);
		}
	}
}
