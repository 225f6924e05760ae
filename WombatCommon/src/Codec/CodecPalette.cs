/*
 * Reads palettes from raw bytes into RGB triplets and publishes them to the parent symbol table as
 * a list of Int64 values, the shape CodecImage.GetPalette reads. It also returns a swatch image of
 * 12 × 12 squares for display. ReadPalette treats a 16-entry EGA byte format specially and
 * otherwise maps R, G and B fields, in any order, to their slots.
 */
using System;
using System.Collections.Generic;
using WombatCommon.Waffle;
using WombatCommon.ImageHelpers;

namespace WombatCommon.Codec
{
	class CodecPalette : ICodec
	{
		public byte[] ReadPalette(DataStreamBase input, int size, string format)
		{
			if (size < 0)
			{
				throw new RuntimeValueOutOfRangeException("Palette size", size);
			}
			byte[] pal = new byte[checked(size * 3)];

			// Special handle 16-color EGA palette (ick)
			if (size == 16 && format == "EGA")
			{
				for (int i = 0; i < 16; i++)
				{
					// For example, 0x3F sets all six bits and gives 255 per channel, while 0x14
					// gives red 170, green 85 and blue 0.
					byte b1 = input.ReadByte();
					// Bits 0-2 are blue, green and red at two thirds, bits 3-5 the same at one third.
					pal[i * 3] = (byte)(85 * (((b1 >> 1) & 2) | ((b1 >> 5) & 1)));
					pal[i * 3 + 1] = (byte)(85 * ((b1 & 2) | ((b1 >> 4) & 1)));
					pal[i * 3 + 2] = (byte)(85 * (((b1 << 1) & 2) | ((b1 >> 3) & 1)));
				}
				return pal;
			}
			
			CodecComponentFormat view = new CodecComponentFormat(format, "RGBA");
			for (int i = 0; i < view.Fields.Count; i++)
			{
				if (view.Fields[i].Length > 8)
				{
					throw new RuntimeValueOutOfRangeException("Palette component " + view.Fields[i].Type.ToString(), view.Fields[i].Length);
				}
				// Only R, G and B are accepted; alpha passes the parser but is rejected here.
				if (view.Fields[i].Type != CodecComponentFormat.FormatTypes.Red &&
					view.Fields[i].Type != CodecComponentFormat.FormatTypes.Green &&
					view.Fields[i].Type != CodecComponentFormat.FormatTypes.Blue)
				{
					throw new RuntimeValueOutOfRangeException("Palette component " + view.Fields[i].Type.ToString(), view.Fields[i].Length);
				}
			}

			// Shift each field into its RGB slot
			int[] rshifts = new int[view.Fields.Count];
			for (int i = 0; i < view.Fields.Count; i++)
			{
				if (view.Fields[i].Type == CodecComponentFormat.FormatTypes.Red)
				{
					// rshifts[j] is the target channel minus the field's position, so field j
					// lands at slot i × 3 + channel; in B8G8R8, blue at field 0 gets +2 and red at
					// field 2 gets -2.
					rshifts[i] = (i * -1);
				}
				else if (view.Fields[i].Type == CodecComponentFormat.FormatTypes.Green)
				{
					rshifts[i] = -1 * (i - 1);
				}
				else if (view.Fields[i].Type == CodecComponentFormat.FormatTypes.Blue)
				{
					rshifts[i] = -1 * (i - 2);
				}
			}
			for (int i = 0; i < size; i++)
			{
				for (int j = 0; j < view.Fields.Count; j++)
				{
					// Each field takes one whole byte and is shifted up to fill 8 bits, so a 6-bit
					// value of 63 becomes 252. Bits pushed past the top are lost in the byte cast,
					// and channels missing from the format stay 0.
					pal[i * 3 + j + rshifts[j]] = (byte)(input.ReadByte() << (8 - view.Fields[j].Length));
				}
			}
			return pal;
		}

		public override Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
		{
			string format = symbolTable.GetOrThrowString("format");
			int size = symbolTable.GetOrThrowInt("size");
			byte[] pal = ReadPalette(input, size, format);
			
			// Assign a copy of the palette as byte's into an array
			List<object> values = new List<object>();
			for (int i = 0; i < pal.Length; i++)
			{
				values.Add((Int64)pal[i]);
			}
			// Published to the parent table under palette, one boxed Int64 per byte.
			symbolTable.GetParent().Add("palette", values);

			SymbolTable swatchTable = new SymbolTable();
			byte[] swatch = DrawPalette(pal, swatchTable);
			// No alpha key is set, so baking reads the swatch at 3 bytes per pixel, matching
			// DrawPalette's layout.
			swatchTable.Add("format", "R8G8B8");
			DataStreamBase res = new DataStreamMemory(swatch);
			return new Result("palette", swatchTable, res, viewable);
		}

		public override Result Preload(SymbolTable symbols)
		{
			return null;
		}

		public byte[] DrawPalette(byte[] palData, SymbolTable outputTable)
		{
			int len = palData.Length / 3;
			// Fewer than 16 entries give one row of that many swatches; 16 or more give 16 across.
			// 4 entries make a 48 × 12 image and 20 entries a 192 × 24 one.
			int tilesAcross = (len % 16);
			if (len > tilesAcross)
			{
				tilesAcross = 16;
			}
			int tileHeight = (len / tilesAcross);
			if (len % tilesAcross != 0)
			{
				tileHeight++;
			}
			outputTable.Add("width", (Int64)(tilesAcross * 12));
			outputTable.Add("height", (Int64)(tileHeight * 12));
			int strideB = tilesAcross * 12 * 3;
			byte[] output = new byte[strideB * (tileHeight * 12)];
			for (int i = 0; i < len; i++)
			{
				int x = i % 16;
				int y = i / 16;
				for (int ty = 0; ty < 12; ty++)
				{
					for (int tx = 0; tx < 12; tx++)
					{
						// Swatches are written blue, green, red, the reverse of the palette's red,
						// green, blue order.
						output[((y * 12 + ty) * strideB) + (x * 12 + tx) * 3 + 0] = palData[i * 3 + 2];
						output[((y * 12 + ty) * strideB) + (x * 12 + tx) * 3 + 1] = palData[i * 3 + 1];
						output[((y * 12 + ty) * strideB) + (x * 12 + tx) * 3 + 2] = palData[i * 3 + 0];
					}
				}
			}
			return output;
		}

		public override string Name()
		{
			return "palette";
		}

		public override void Reset()
		{
		}

		public override void ResetAll()
		{
		}
	}
}
