/*
 * Turns raw image data into 4-byte blue, green, red, alpha pixel buffers and composes the decoded
 * layers into one bitmap, saved as PNG. Decode handles two cases. Indexed pixels, packed bit by
 * bit or split into bit planes, are mapped through a palette; direct colour fields are read one
 * byte each. Either way it returns an image result whose table carries the new size and format.
 * Bake walks the collected results in order: preload entries for image-layout and level open
 * nested containers, their decode entries close them, and other accepted entries become bitmaps,
 * blanks or level layers in the current container. Two static counters change this: one makes
 * Decode return nothing while a referenced palette file is run for its symbols, and the other
 * forces one tile across while a level layer is built.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using WombatCommon.Waffle;
using WombatCommon.ImageHelpers;
using WombatCommon.Exceptions;

namespace WombatCommon.Codec
{
	public class CodecImage : ICodecFinal
	{
		/// <summary>
		/// Built lazily by CreateDefault256Palette the first time an indexed image is decoded; it
		/// holds RGB triplets at entry × 3.
		/// </summary>
		static byte[] Default256Palette;
		void CreateDefault256Palette()
		{
			// Build 16 shades of each of the 16 base colors
			Default256Palette = new byte[2304];
			byte[] pal = new byte[]
			{
			 255, 255, 255,   255,   0,   0,   255, 255,   0,   255,   0, 255,
			   0, 255,   0,     0,   0, 255,     0, 255, 255,   128, 255,   0,
			 255, 128,   0,   128,   0, 255,   255,   0, 128,     0, 128, 255,
			   0, 255, 128,   255, 128, 128,   128, 255, 128,   128, 128, 255
			};

			for (int hue = 0; hue < 16; hue++)
			{
				for (int i = 0; i < 16; i++)
				{
					// Entry hue × 16 + i scales each base channel by i sixteenths, dividing first:
					// 255 becomes 15 per step. So hue 1 at i = 15 is (225, 0, 0), and i = 0 is
					// black for every hue.
					Default256Palette[((hue * 16) + i) * 3] = (byte)((pal[hue * 3] / 0x10) * i);
					Default256Palette[((hue * 16) + i) * 3 + 1] = (byte)((pal[hue * 3 + 1] / 0x10) * i);
					Default256Palette[((hue * 16) + i) * 3 + 2] = (byte)((pal[hue * 3 + 2] / 0x10) * i);
				}
			}
		}

		public override void Reset()
		{
			// Both counters are static, so this clears them for every CodecImage; ResetAll clears
			// only this instance's palette cache.
			sSuppressDraw_HACK_forPalette = 0;
			m_HACK_TILE_ACROSS_LEVEL = 0;
		}

		public override void ResetAll()
		{
			sPaletteCache.Clear();
		}

		public override string GetSaveExtension()
		{
			return "png";
		}

		/// <summary>
		/// Keyed by the palette file's ViewableObject, so each referenced file is run only once
		/// until ResetAll; inline palettes are not cached.
		/// </summary>
		Dictionary<ViewableObject, byte[]> sPaletteCache = new Dictionary<ViewableObject, byte[]>();
		byte[] GetPalette(int IndexBits, SymbolTable table, ViewableObject viewable)
		{
			byte[] palette = null;
			// Tries a referenced file whose symbols hold a palette list first, then an inline
			// list, then a default chosen by the index bit count.
			if (table.Has("palette"))
			{
				// This is either a string (to a file somewhere) or a hard-coded palette
				object pobj = table.Get("palette");
				if (pobj is string)
				{
					// Find the file
					ViewableObject itemref = viewable.FindByName(pobj as string);
					if (itemref == null)
					{
						throw new RuntimeCannotFindFileException((pobj as string));
					}

					// Make sure it has a WUID
					if (itemref.WUID == null)
					{
						throw new RuntimeCannotFindFileException((pobj as string));
					}

					// Have we already parsed this one?
					if (sPaletteCache.ContainsKey(itemref))
					{
						return sPaletteCache[itemref];
					}
					else
					{
						// Parse it then
						sSuppressDraw_HACK_forPalette++;
						// The suppress counter stays raised for the whole run, so any image Decode
						// reached during it returns null instead of output; only the resulting
						// symbol table is used.
						Module.RunResult res = itemref.WUID.m_module.Run(itemref, itemref.WUID.m_WUID, Module.RunMode.ViewSymbols);
						sSuppressDraw_HACK_forPalette--;
						// The referenced file must expose a file-format table with a palette list,
						// the shape CodecPalette.Decode writes; otherwise this falls through to
						// the default palette and nothing is cached.
						if (res.Table.Has("file-format") && (res.Table.Get("file-format") as SymbolTable).Has("palette"))
						{
							object podata = (res.Table.Get("file-format") as SymbolTable).Get("palette");
							if (podata is List<object>)
							{
								List<object> ldata = podata as List<object>;
								palette = new byte[ldata.Count];
								for (int i = 0; i < ldata.Count; i++)
								{
									// Each element must be a boxed Int64 or the unboxing throws;
									// the cast to byte keeps only the low 8 bits.
									palette[i] = (byte)((Int64)ldata[i]);
								}
								sPaletteCache.Add(itemref, palette);

								return palette;
							}
						}
					}
				}
				else if (pobj is List<object>)
				{
					List<object> ldata = pobj as List<object>;
					palette = new byte[ldata.Count];
					for (int i = 0; i < ldata.Count; i++)
					{
						palette[i] = (byte)((Int64)ldata[i]);
					}
					return palette;
				}
			}

			// Use a default then
			switch (IndexBits)
			{
			// 3-bit indexes share the 16-entry palette and 5- to 7-bit indexes share the 256-entry
			// one, so only the lower entries are reached.
			case 1: palette = Default2Palette; break;
			case 2: palette = Default4Palette; break;
			case 3:
			case 4: palette = Default16Palette; break;
			case 5:
			case 6:
			case 7:
			case 8: palette = Default256Palette; break;
			}
			return palette;
		}

		public override ICodecFinal.BakedData Bake(List<Result> results)
		{
			ICodecFinal.BakedData data = new ICodecFinal.BakedData();
			data.Producer = this;
			data.DataName = "image";

			// The root is a vertical container. BakePreload and BakeDecode move currentLayout down
			// and back up, so preload and decode entries for layouts and levels must arrive nested
			// like brackets.
			IDrawableObject currentLayout = new DrawableObjectVertical(null);
			IDrawableObject rootLayout = currentLayout;
			foreach (ICodec.Result resultItem in results)
			{
				// Only results whose codec name starts with image or level, or equals palette,
				// take part; all others are skipped.
				if (resultItem.CodecName.StartsWith("image") || resultItem.CodecName.StartsWith("level") || resultItem.CodecName == "palette")
				{
					if (resultItem.Invoke == ICodec.Result.InvokeType.Preload)
					{
						BakePreload(ref currentLayout, resultItem.CodecName, resultItem.Table);
					}
					else
					{
						BakeDecode(ref currentLayout, resultItem.CodecName, resultItem.DataStream, resultItem.Table, resultItem.Viewable);
					}
				}
			}

			// Palette swatches are kept only when no image was produced.
			if (rootLayout.HasAny("image"))
			{
				rootLayout.RemoveAll("palette");
			}

			int width = rootLayout.Width;
			int height = rootLayout.Height;
			// An empty layout yields null instead of a zero-sized Bitmap, which the Bitmap
			// constructor would reject.
			if (width == 0 || height == 0)
			{
				return null;
			}
			
			Bitmap img = new Bitmap(width, height);
			using (Graphics g = Graphics.FromImage(img))
			{
				rootLayout.Draw(g, 0, 0);
			}

			data.Object = img;
			return data;
		}

		void BakePreload(ref IDrawableObject currentLayout, string name, SymbolTable table)
		{
			if (name == "image-layout")
			{
				IDrawableObject newLayout;
				// While a level layer is being built, nested layouts stack vertically instead of
				// wrapping at image-layout-width.
				if(m_HACK_TILE_ACROSS_LEVEL > 0)
				{
					newLayout = new DrawableObjectVertical(currentLayout);
				}
				else
				{
					newLayout = new DrawableObjectFitWidth(currentLayout, table.GetOrThrowInt("image-layout-width"));
				}
				currentLayout.m_children.Add(newLayout);
				currentLayout = newLayout;
			}

			// A level opens a DrawableObjectStack that collects the entries that follow until its
			// matching decode entry moves back to the parent.
			if (name == "level")
			{
				DrawableObjectStack newLayout = new DrawableObjectStack(currentLayout);
				currentLayout.m_children.Add(newLayout);
				currentLayout = newLayout;
			}
		}

		void BakeDecode(ref IDrawableObject currentLayout, string name, DataStreamBase datastream, SymbolTable table, ViewableObject viewable)
		{
			if (name == "image-layout" || name == "level")
			{
				// A decode entry for a container closes the one opened by its matching preload
				// entry.
				currentLayout = currentLayout.m_parent;
				return;
			}

			if (name == "level-layer")
			{
				// The counter is raised only while the DrawableObjectLevelLayer is constructed, so
				// any Decode or BakePreload that runs in that time uses one tile across and
				// vertical layout.
				m_HACK_TILE_ACROSS_LEVEL++;
				DrawableObjectLevelLayer newLayer = new DrawableObjectLevelLayer(currentLayout, table, datastream, viewable);
				m_HACK_TILE_ACROSS_LEVEL--;
				currentLayout.m_children.Add(newLayer);
				return;
			}

			if(!table.Has("width"))
			{
				throw new MissingParameterException("width");
			}
			if(!table.Has("height"))
			{
				throw new MissingParameterException("height");
			}

			// If this is a blank layer, make that now
			if (table.Has("format") && table.GetOrThrowString("format").ToLower() == "blank")
			{
				// Width and height must be boxed Int64 values for these double casts; any other
				// type throws InvalidCastException.
				DrawableObjectBlank blank = new DrawableObjectBlank(currentLayout, (Int32)(Int64)table.Get("width"), (Int32)(Int64)table.Get("height"));
				currentLayout.m_children.Add(blank);
				return;
			}

			// Any alpha key means 4 bytes per pixel. Decode always sets it, while palette swatches
			// leave it out and are read at 3.
			bool hasAlpha = table.Has("alpha");
			Int32 width = (Int32)(Int64)table.Get("width");
			if (width < 0 || width > 65536)
			{
				throw new RuntimeValueOutOfRangeException("Width", width);
			}
			Int32 height = (Int32)(Int64)table.Get("height");
			if (height < 0 || height > 65536)
			{
				throw new RuntimeValueOutOfRangeException("Height", height);
			}

			// checked makes an oversized layer, for example 65536 × 65536 × 4, throw
			// OverflowException instead of wrapping to a wrong byte count.
			Int32 layerBytes = checked(width * height * (hasAlpha ? 4 : 3));
			DirectBitmap layer = new DirectBitmap(width, height, hasAlpha);
			// Copies exactly layerBytes bytes from the stream's current position into the bitmap's
			// pixel buffer, in the order Decode wrote them.
			Array.Copy(datastream.ReadBytes(layerBytes), layer.Bits, layerBytes);
			DrawableObjectBitmap layout = currentLayout.AddBitmap(layer, table.Has("padding-left") ? table.GetOrThrowInt("padding-left") : 0, table.Has("padding-top") ? table.GetOrThrowInt("padding-top") : 0);
			layout.Tag = name;
		}

		public override void SaveFile(ICodecFinal.BakedData data, string filename)
		{
			Bitmap pic = data.Object as Bitmap;
			pic.Save(filename, ImageFormat.Png);
		}

		public override Result Decode(DataStreamBase input, SymbolTable symbolTable, ViewableObject viewable)
		{
			string format = symbolTable.GetOrThrowString("format");
			if (format.ToLower() == "blank")
			{
				return new Result("image", symbolTable, input, viewable);
			}
			// X is not in the allowed set here, so padding fields are rejected for images.
			CodecComponentFormat view = new CodecComponentFormat(format, "IARGB");

			Int32 width = symbolTable.GetOrThrowInt("width");
			if (width < 0 || width > 65536)
			{
				throw new RuntimeValueOutOfRangeException("Width", width);
			}
			Int32 height = symbolTable.GetOrThrowInt("height");
			if (height < 0 || height > 65536)
			{
				throw new RuntimeValueOutOfRangeException("Height", height);
			}
			SymbolTable newTable = new SymbolTable();
			Int32 BytesPerPixel = 3;
			// With addAlpha set, every decoded image carries an alpha byte, and the alpha key
			// added to the table tells BakeDecode to read 4 bytes per pixel.
			bool addAlpha = true;
			if (addAlpha)
			{
				newTable.Add("format", "R8G8B8A8");
				newTable.Add("alpha", (Int64)1);
				BytesPerPixel = 4;
			}
			else
			{
				newTable.Add("format", "R8G8B8");
			}
			byte[] output = null;

			if (view.IsIndexed)
			{
				if (Default256Palette == null)
				{
					CreateDefault256Palette();
				}

				// When data-size is given, it either sets the tile count (data-size divided by the
				// computed tile size) or, when no tile size could be computed, is split evenly
				// across tile-count.
				Int32 dataSize = symbolTable.GetIntOrDefault("data-size", -1);
				Int32 tileCount = symbolTable.GetIntOrDefault("tile-count", 1);
				Int32 tilesAcross = symbolTable.GetIntOrDefault("tiles-across", 1);
				Int32 transparentIndex = symbolTable.GetIntOrDefault("transparent-index", -1);
				Int32 bitStride = symbolTable.GetIntOrDefault("bit-stride", 1);
				bool isColumnInImage = symbolTable.GetIntOrDefault("columnar", 0) != 0;
				// Inside a level layer, every tile goes on its own row.
				if (m_HACK_TILE_ACROSS_LEVEL > 0)
				{
					tilesAcross = 1;
				}

				// This is to handle padded memory sanely. Set
				// stride to the width of the image and we're good
				Int32 BytesPerTile = 0;
				Int32 MultiplyFactor = 1;
				// Stride is the distance in pixels between the starts of successive rows, or of
				// columns when columnar is set, so padding past the visible width is skipped.
				Int32 stride = isColumnInImage ? symbolTable.GetIntOrDefault("stride", height) : symbolTable.GetIntOrDefault("stride", width);
				if (stride < 0)
				{
					throw new RuntimeValueOutOfRangeException("Stride", stride);
				}

				// Set this up so we know how many bytes in one source are
				if (bitStride == 1)
				{
					// Packed layout: stride × rows × bits per pixel, rounded up to whole bytes. I4
					// at 8 × 8 gives 256 bits, or 32 bytes; I1 at 3 × 3 gives 9 bits, padded to
					// 16, or 2 bytes.
					Int32 len = stride * (isColumnInImage ? width : height) * view.TotalBits;
					if (len % 8 != 0)
					{
						len += 8 - (len % 8);
					}
					BytesPerTile = len / 8;
				}
				else
				{
					// Planar layout: pixels come in groups of bitStride, one bit per plane, and
					// each plane's group is padded to MultiplyFactor bits. A 16 × 16 I4 image with
					// bitStride 8 gives 32 groups × 8 bits × 4 planes = 1024 bits, or 128 bytes.
					MultiplyFactor = bitStride;
					if (MultiplyFactor % 8 != 0)
					{
						MultiplyFactor += 8 - (MultiplyFactor % 8);
					}
					BytesPerTile = ((stride * height) / bitStride) * MultiplyFactor * view.TotalBits / 8;
				}

				if (dataSize != -1)
				{
					if (BytesPerTile == 0)
					{
						BytesPerTile = dataSize / tileCount;
					}
					else
					{
						// Integer division drops a trailing partial tile: 1000 bytes at 32 per
						// tile gives 31 tiles.
						tileCount = dataSize / BytesPerTile;
					}
				}

				if (tileCount < 0)
				{
					throw new RuntimeValueOutOfRangeException("Tile count", tileCount);
				}
				if (tilesAcross < 0)
				{
					throw new RuntimeValueOutOfRangeException("Tiles across", tilesAcross);
				}

				// tilesAcross is capped at the tile count; with no tiles there is nothing to draw,
				// and Decode returns null.
				tilesAcross = Math.Min(tilesAcross, tileCount);
				if (tilesAcross == 0)
				{
					return null;
				}

				// Rows of tiles round up: 10 tiles at 4 across gives 3 rows, the last holding 2.
				Int32 newHeight = tileCount / tilesAcross;
				if (tileCount % tilesAcross != 0)
				{
					newHeight++;
				}
				Int32 totalBytes = checked(BytesPerTile * tileCount);
				if (symbolTable.Has("plane-offset"))
				{
					// With plane-offset set, all bytes left in the stream are read, so offsets
					// beyond the computed tile size still fall inside data.
					totalBytes = (Int32)(input.Size - input.Position);
				}
				byte[] data = input.ReadBytes(totalBytes);
				// per-image-offset replaces only the distance between tiles; the amount read above
				// still came from the computed size.
				BytesPerTile = symbolTable.GetIntOrDefault("per-image-offset", BytesPerTile);

				// What's the first bit position of the literal index?
				Int32 IndexStartPosition = 0;
				Int32 AlphaStartPosition = 0;
				Int32 IndexLength = 0;
				Int32 AlphaLength = 0;
				Int32 i = 0;
				// Finds the bit position and length of the index and alpha fields within one
				// pixel; A1I4 gives alpha at bit 0 for 1 bit and the index at bit 1 for 4 bits.
				foreach (CodecComponentFormat.FormatField field in view.Fields)
				{
					if (field.Type == CodecComponentFormat.FormatTypes.Alpha)
					{
						AlphaStartPosition = i;
						AlphaLength = field.Length;
					}
					else if (field.Type == CodecComponentFormat.FormatTypes.Index)
					{
						IndexStartPosition = i;
						IndexLength = field.Length;
					}
					i += field.Length;
				}

				// Retrieve the palette (or generate a default)
				byte[] pal = GetPalette(IndexLength, symbolTable, viewable);
				if (pal == null)
				{
					return null;
				}

				// Align horizontal width to 4 bytes
				Int32 AlignedLine = checked(width * tilesAcross * BytesPerPixel);
				if (AlignedLine % 4 != 0)
				{
					AlignedLine += 4 - (AlignedLine % 4);
				}
				// The output is one sheet of tiles, tilesAcross wide and newHeight tiles tall, and
				// its pixel size goes into the new table.
				output = new byte[checked(AlignedLine * height * newHeight)];
				newTable.Add("width", (Int64)(width * tilesAcross));
				newTable.Add("height", (Int64)(height * newHeight));

				// Decode images
				if (view.FullName == "I8")
				{
					// Only the exact format I8 takes this path, which reads each index as a whole
					// byte; interlaced 1 means plain rows.
					Int32 interlaced = symbolTable.GetIntOrDefault("interlaced", 1);
					for (Int32 t = 0; t < tileCount; t++)
					{
						Int32 realOffset = BytesPerTile * t;
						// Tile t lands at tile column t mod tilesAcross and tile row t /
						// tilesAcross; with 4 across, tile 6 starts at x = 2 × width, y = height.
						Int32 destY = (t / tilesAcross) * height;
						Int32 destX = (t % tilesAcross) * width;
						for (Int32 y = 0; y < height; y++)
						{
							Int32 outputPlace = (AlignedLine * (destY + y)) + (destX * BytesPerPixel);
							for (Int32 x = 0; x < width; x++)
							{
								Int32 newReadAt;
								if (interlaced == 1)
								{
									// Zero interlacing (packed pixels)
									if (isColumnInImage == false)
									{
										newReadAt = (y * stride) + x;
									}
									else
									{
										newReadAt = (x * stride) + y;
									}
								}
								else
								{
									// Interlaced planes, each holding a group
									// of pixels of a given width
									Int32 GroupWidth = width / interlaced;
									// Pixel x is stored in plane x mod interlaced, at column x /
									// interlaced, and each plane is GroupWidth × height bytes.
									// With width 320 and interlaced 4, x = 5 reads plane 1, column
									// 1, at 80 × height + y × 80 + 1.
									Int32 IndexGroupOff = x / interlaced;
									newReadAt = ((IndexGroupOff / GroupWidth) + (x % interlaced)) * GroupWidth * height + (y * GroupWidth) + IndexGroupOff;
								}
								// Each index needs three palette bytes at index × 3, stored red,
								// green, blue; they are written blue first, and the alpha byte is
								// 0 only for transparent-index.
								Int32 ColorIndex = data[realOffset + newReadAt];
								output[outputPlace++] = pal[(ColorIndex * 3) + 2];
								output[outputPlace++] = pal[(ColorIndex * 3) + 1];
								output[outputPlace++] = pal[(ColorIndex * 3) + 0];
								if (addAlpha)
								{
									output[outputPlace++] = (byte)(ColorIndex == transparentIndex ? 0 : 0xFF);
								}
							}
						}
					}
				}
				else
				{
					// alpha-mask is the alpha field value that means transparent; it is used only
					// when the format has an alpha field.
					Int32 alphaMask = symbolTable.GetIntOrDefault("alpha-mask", 0);

					// Preempt the drawing with a bit-offset matrix
					Int32[] planeOffsets = new Int32[view.TotalBits];
					for (int z = 0; z < planeOffsets.Length; z++)
					{
						// Default plane offsets: in packed mode MultiplyFactor / 8 is 0, so every
						// bit comes from the same byte. In planar mode plane z starts z ×
						// MultiplyFactor / 8 bytes in, which is byte z when bitStride is 8.
						planeOffsets[z] = z * (MultiplyFactor / 8);
					}

					if (symbolTable.Has("plane-offset"))
					{
						object planeOffsetValue = symbolTable.Get("plane-offset");
						if (planeOffsetValue is List<object>)
						{
							List<object> planeOffsetList = (planeOffsetValue as List<object>);
							planeOffsets = new Int32[planeOffsetList.Count];
							for (int m = 0; m < planeOffsets.Length; m++)
							{
								// An explicit list replaces the defaults and needs one byte offset
								// per bit of the pixel format, indexed by field bit position.
								planeOffsets[m] = (Int32)(Int64)planeOffsetList[m];
							}
						}
					}

					for (Int32 t = 0; t < tileCount; t++)
					{
						Int32 realOffset = BytesPerTile * t;
						Int32 destY = (t / tilesAcross) * height;
						Int32 destX = (t % tilesAcross) * width;

						// If bitstride is exactly 1 then we've got all the data
						// we need. Otherwise we need to keep adding bits
						Int32 i2 = 0;
						// i2 is the next bit within the current byte, counted from the most
						// significant. ByteOffset starts at -1 so the first pixel's byte advance
						// lands on byte 0. sideBits holds the byte offset of the current planar
						// group.
						Int32 ByteOffset = -1;
						Int32 sideBits = 0;
						for (Int32 y = 0; y < height; y++)
						{
							Int32 outputPlace = (AlignedLine * (destY + y)) + (destX * BytesPerPixel);
							for (Int32 x = 0; x < width; x++)
							{
								if (i2 % 8 == 0)
								{
									ByteOffset++;
									i2 = 0;
								}
								// In planar mode, after bitStride pixels the read moves to the
								// next group, MultiplyFactor / 8 × TotalBits bytes later; with
								// bitStride 8 and I4, pixel 8 moves to byte 4.
								if (bitStride != 1 && (ByteOffset * 8) + i2 >= bitStride)
								{
									sideBits += ((MultiplyFactor / 8) * view.TotalBits);
									ByteOffset = 0;
									i2 = 0;
								}

								Int32 literalIndex = 0;
								for (Int32 UseBit = IndexStartPosition; UseBit < IndexStartPosition + IndexLength; UseBit++)
								{
									// Packed bits come from consecutive positions in one byte,
									// most significant first, so the I4 byte 0xA3 gives 10 and
									// then 3. Planar bits come from the same position in each
									// plane's byte, with plane 0 giving the lowest bit, so planes
									// reading 1, 0, 1, 0 give index 5.
									Int32 thisBit = (data[realOffset + planeOffsets[UseBit] + sideBits + ByteOffset] >> (7 - i2)) & 0x1;
									if (bitStride == 1)
									{
										literalIndex += thisBit << (IndexLength - 1 - (UseBit - IndexStartPosition));
										i2++;
									}
									else
									{
										literalIndex += thisBit << (UseBit - IndexStartPosition);
									}
								}

								output[outputPlace++] = pal[(literalIndex * 3) + 2];
								output[outputPlace++] = pal[(literalIndex * 3) + 1];
								output[outputPlace++] = pal[(literalIndex * 3) + 0];
								if (addAlpha)
								{
									if (AlphaLength != 0)
									{
										Int32 ThisAlpha = 0;
										for (Int32 UseBit = AlphaStartPosition; UseBit < AlphaStartPosition + AlphaLength; UseBit++)
										{
											Int32 thisBit = (data[realOffset + planeOffsets[UseBit] + sideBits + ByteOffset] >> (7 - i2)) & 0x1;
											if (bitStride == 1)
											{
												// Packed alpha bits follow the index, most significant first.
												ThisAlpha += thisBit << (AlphaLength - 1 - (UseBit - AlphaStartPosition));
												i2++;
											}
											else
											{
												ThisAlpha += (thisBit << (UseBit - AlphaStartPosition));
											}
										}
										// Alpha bits equal to alpha-mask, 0 by default, make the
										// pixel transparent; every other value is fully opaque.
										output[outputPlace++] = (byte)(ThisAlpha == alphaMask ? 0 : 0xFF);
									}
									else
									{
										output[outputPlace++] = (byte)(literalIndex == transparentIndex ? 0 : 0xFF);
									}
								}
								// In planar mode the bit position advances once per pixel and is
								// shared by all planes.
								if (bitStride != 1)
								{
									i2++;
								}
							}
							// Skips the padding between the image width and the stride, a pixel's bits
							// each when packed and one bit each in planes; whole bytes go to
							// ByteOffset and i2 keeps the bits used of the last.
							i2 += (stride - width) * (bitStride == 1 ? view.TotalBits : 1);
							// With I4, width 6 and stride 8, a row ends at byte 2 with i2 = 8. The
							// 8 padding bits raise i2 to 16, so ByteOffset becomes 3 and i2
							// becomes 8, and the next pixel's byte advance lands on byte 4, where
							// row 1 starts.
							ByteOffset += (i2 - 1) / 8;
							i2 = (i2 - 1) % 8 + 1;
						}
					}
				}

			}

			// We don't have an indexed format. We need to interpret this as
			// a literal image
			else
			{
				// The size is copied unchanged, because no tiling or stride applies to direct
				// colour images.
				newTable.Add("width", symbolTable.Get("width"));
				newTable.Add("height", symbolTable.Get("height"));
				output = new byte[checked(width * height * BytesPerPixel)];
				for (int i = 0; i < width * height; i++)
				{
					byte r = 0, g = 0, b = 0, a = (byte)(view.HasAlpha ? 0 : 0xFF);

					// As we read each bit, mask off where it goes
					for (int j = 0; j < view.Fields.Count; j++)
					{
						// Each field consumes one whole byte whatever its declared bit length, so
						// R5G6B5 reads 3 bytes per pixel with no bit unpacking or scaling.
						byte val = input.ReadByte();
						switch(view.Fields[j].Type)
						{
						case CodecComponentFormat.FormatTypes.Alpha: a = val; break;
						case CodecComponentFormat.FormatTypes.Red: r = val; break;
						case CodecComponentFormat.FormatTypes.Green: g = val; break;
						case CodecComponentFormat.FormatTypes.Blue: b = val; break;
						}
					}

					// Written blue first, like the indexed output; opaque when the format has no alpha
					output[(i * BytesPerPixel)] = b;
					output[(i * BytesPerPixel) + 1] = g;
					output[(i * BytesPerPixel) + 2] = r;
					if (addAlpha)
					{
						output[(i * BytesPerPixel) + 3] = a;
					}
				}
			}

			if (symbolTable.Has("padding-left"))
			{
				newTable.Add("padding-left", symbolTable.Get("padding-left"));
			}
			if (symbolTable.Has("padding-top"))
			{
				newTable.Add("padding-top", symbolTable.Get("padding-top"));
			}

			// While GetPalette runs a referenced file for its symbols, no image result is
			// produced.
			if(sSuppressDraw_HACK_forPalette == 0)
			{
				DataStreamBase res = new DataStreamMemory(output);
				return new Result("image", newTable, res, viewable);
			}
			return null;
		}

		public override string Name()
		{
			return "image";
		}

		public override Result Preload(SymbolTable symbols)
		{
			return null;
		}

		/// <summary>
		/// The fallback palettes are RGB triplets: Default2Palette has 2 entries, Default4Palette 4
		/// and Default16Palette 16.
		/// </summary>
		static byte[] Default2Palette = new byte[]
		{
			0, 0, 0,
			255, 255, 255
		};

		public static byte[] Default4Palette = new byte[]
		{
			0x00, 0x00, 0x00,
			0x55, 0xFF, 0xFF,
			0xFF, 0x55, 0xFF,
			0xFF, 0xFF, 0xFF,
		};

		/// <summary>
		/// CodecImageB800Text also reads this palette for its text colours, indexing it by
		/// attribute nibble × 3.
		/// </summary>
		public static byte[] Default16Palette = new byte[]
		{
		   0x00, 0x00, 0x00,   0x00, 0x00, 0xA8,   0x00, 0xA8, 0x00,   0x00, 0xA8, 0xA8,
		   0xA8, 0x00, 0x00,   0xA8, 0x00, 0xA8,   0xA8, 0x54, 0x00,   0xA8, 0xA8, 0xA8,
		   0x54, 0x54, 0x54,   0x54, 0x54, 0xFC,   0x54, 0xFC, 0x54,   0x54, 0xFC, 0xFC,
		   0xFC, 0x54, 0x54,   0xFC, 0x54, 0xFC,   0xFC, 0xFC, 0x54,   0xFC, 0xFC, 0xFC,
		};

		/// <summary>
		/// These are counters, not flags, so nested palette runs and level layers raise and lower
		/// them in pairs; being static, they are shared by all instances.
		/// </summary>
		static int sSuppressDraw_HACK_forPalette = 0;
		public static int m_HACK_TILE_ACROSS_LEVEL = 0;
	}
}
