/*
 * Renders an 80 × 25 screen of character and attribute bytes into a 640 × 400 bitmap saved as PNG.
 * Decode copies 4000 bytes, two per cell, into a rewound memory stream. Bake takes the first
 * non-preload b800-text result and draws it in two passes over that stream, backgrounds first and
 * then the characters over them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace WombatCommon.Codec
{
	class CodecImageB800Text : ICodecFinal
	{
		public override void SaveFile(ICodecFinal.BakedData data, string filename)
		{
			(data.Object as Bitmap).Save(filename, ImageFormat.Png);
		}
		
		public override void Reset()
		{
		}

		public override void ResetAll()
		{
		}

		public override string GetSaveExtension()
		{
			return "png";
		}

		public override Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
		{
			DataStreamMemory newStream = new DataStreamMemory(4000);
			// 4000 is 80 columns × 25 rows × 2 bytes, a character byte followed by an attribute
			// byte.
			newStream.WriteBytes(input.ReadBytes(4000));
			newStream.Seek(0, SeekOrigin.Begin);
			return new Result("b800-text", symbolTable, newStream, viewable);
		}

		public override ICodecFinal.BakedData Bake(List<Result> results)
		{
			// We really only need the first one beginning with "b800-text"
			foreach (Result result in results)
			{
				if (result.CodecName.StartsWith("b800-text") && result.Invoke != ICodec.Result.InvokeType.Preload)
				{
					// Found it
					ICodecFinal.BakedData data = new ICodecFinal.BakedData();
					data.Producer = this;
					data.DataName = "image";

					Bitmap bmp = new Bitmap(640, 25 * 16);
					Graphics g = Graphics.FromImage(bmp);

					Font f = new Font("Courier New", 10);

					// Draw the backcolors
					for (int y = 0; y < 25; y++)
					{
						for (int x = 0; x < 80; x++)
						{
							// The character byte is skipped on this pass; the attribute's high
							// nibble picks the background, so attribute 0x1E gives entry 1.
							result.DataStream.ReadByte();
							int cv = ((result.DataStream.ReadByte() >> 4) & 0xF) * 3;
							Color c = Color.FromArgb(CodecImage.Default16Palette[cv], CodecImage.Default16Palette[cv + 1], CodecImage.Default16Palette[cv + 2]);
							using (SolidBrush brush = new SolidBrush(c))
								g.FillRectangle(brush, new Rectangle(x * 8, y * 16, 8, 16));
						}
					}

					// Rewound so the second pass rereads the same cells from the start.
					result.DataStream.Seek(0, SeekOrigin.Begin);

					// Draw the characters, converting from code page 437
					for (int y = 0; y < 25; y++)
					{
						for (int x = 0; x < 80; x++)
						{
							// Each character byte is decoded with code page 437 and drawn in the
							// colour of the attribute's low nibble, entry 14 for 0x1E, at the top
							// left of its 8 × 16 cell.
							char chr = System.Text.Encoding.GetEncoding(437).GetChars(result.DataStream.ReadBytes(1))[0];
							int cv = (result.DataStream.ReadByte() & 0xF) * 3;
							Color c = Color.FromArgb(CodecImage.Default16Palette[cv], CodecImage.Default16Palette[cv + 1], CodecImage.Default16Palette[cv + 2]);
							using (SolidBrush brush = new SolidBrush(c))
								g.DrawString(chr.ToString(), f, brush, new PointF(x * 8, y * 16));
						}
					}
					g.Dispose();
					f.Dispose();
					data.Object = bmp;
					return data;
				}
			}
			return null;
		}

		public override string Name()
		{
			return "b800-text";
		}

		public override Result Preload(SymbolTable symbols)
		{
			return null;
		}
		
	}
}
