/*
 * Builds a tile map layer from a symbol table and a data stream, then draws it from a tile sheet.
 * The constructor reads the grid and layer sizes, an optional ignored tile and an optional mask.
 * It then reads width × height tile numbers row by row and loads the sheet image through another
 * viewable object's module. Draw copies one grid cell of the sheet per tile into an offscreen
 * image.
 */
using System;
using System.Drawing;
using WombatCommon.Codec;
using WombatCommon.Waffle;

namespace WombatCommon.ImageHelpers {
    public class DrawableObjectLevelLayer : IDrawableObject {
        private int[,] m_layer;
        private int m_gridX;
        private int m_gridY;
        private int m_width, m_height;
        private Bitmap m_bitmap;
        private int m_ignoreTile = -1;

        public DrawableObjectLevelLayer(IDrawableObject parent, SymbolTable table, DataStreamBase stream, ViewableObject viewable) {
            m_parent = parent;

            m_gridX = table.GetOrThrowInt("grid-x");
            m_gridY = table.GetOrThrowInt("grid-y");
            m_width = table.GetOrThrowInt("width");
            m_height = table.GetOrThrowInt("height");
            m_ignoreTile = table.GetIntOrDefault("ignore-tile", -1);

            var tileMask = table.GetIntOrDefault("mask", int.MaxValue);
            var method = DataStreamBase.GetReadMethod(table.GetOrThrowString("data-type"));

            m_layer = new int[m_width, m_height];
            
            Type[] noParams = new Type[] { };
            for (int y = 0; y < m_height; y++) {
                for (int x = 0; x < m_width; x++) {
                    // The read method's boxed Int64 is unboxed before narrowing, and the mask
                    // keeps only the chosen bits: 0x1234 with mask 0xFF becomes 0x34, while the
                    // default int.MaxValue clears only the sign bit.
                    m_layer[x, y] = (int)(long)method.Invoke(stream, noParams) & tileMask;
                }
            }

            LoadBitmap(table, viewable);
        }

        private void LoadBitmap(SymbolTable table, ViewableObject viewable) {
            string name = table.GetOrThrowString("layer-image");

            ViewableObject viewableObject = viewable.FindByName(name);
            // Thrown both when the name is not found and when the match has no WUID, since the
            // module that produces the image can't be run without it.
            if (viewableObject == null) {
                throw new RuntimeCannotFindFileException(name);
            }

            if (viewableObject.WUID == null)
                throw new RuntimeCannotFindFileException(name);

            // The sheet comes from running that object's module in ViewSymbols mode and baking its
            // codec results with the registered image codec.
            Module.RunResult result = viewableObject.WUID.m_module.Run(viewableObject, viewableObject.WUID.m_WUID, Module.RunMode.ViewSymbols);
            var baked = (CodecRegistry.Get("image") as CodecImage).Bake(result.CodecResults);
            m_bitmap = baked.Object as Bitmap;
        }

        public override void Draw(Graphics g, int x, int y) {
            // 32-bit ARGB leaves cells holding m_ignoreTile transparent, since nothing is drawn
            // there.
            Bitmap map = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int tilesPerX = m_bitmap.Width / m_gridX;

            using (Graphics dg = Graphics.FromImage(map)) {
                for (int gridY = 0; gridY < m_height; gridY++) {
                    for (int gridX = 0; gridX < m_width; gridX++) {
                        int thisTile = m_layer[gridX, gridY];

                        if (thisTile != m_ignoreTile) {
                            // Tile numbers run left to right across the sheet: with a
                            // 128-pixel-wide sheet and 16-pixel cells, tilesPerX is 8 and tile 19
                            // comes from column 3, row 2, the source rectangle at (48, 32).
                            int imgX = thisTile % tilesPerX;
                            int imgY = thisTile / tilesPerX;

                            dg.DrawImage(m_bitmap, new Rectangle(gridX * m_gridX, gridY * m_gridY, m_gridX, m_gridY), imgX * m_gridX, imgY * m_gridY, m_gridX, m_gridY, GraphicsUnit.Pixel);
                        }
                    }
                }
            }
            g.DrawImage(map, new Point(x, y));
            map.Dispose();
        }

        public override int Width {
            get {
                return m_layer.GetLength(0) * m_gridX;
            }
        }

        public override int Height {
            get {
                return m_layer.GetLength(1) * m_gridY;
            }
        }
    }
}
