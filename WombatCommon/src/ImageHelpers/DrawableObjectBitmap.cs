/*
 * Leaf that draws a DirectBitmap shifted by a fixed offset from the position its container gives
 * it.
 */
using System.Drawing;

namespace WombatCommon.ImageHelpers {
    public class DrawableObjectBitmap : IDrawableObject {
        private DirectBitmap m_bitmap;
        private int m_offsetX;
        private int m_offsetY;

        public DrawableObjectBitmap(IDrawableObject parent, DirectBitmap bitmap, int offsetX, int offsetY) {
            m_parent = parent;
            m_bitmap = bitmap;
            m_offsetX = offsetX;
            m_offsetY = offsetY;
        }

        public override void Draw(Graphics g, int x, int y) {
            g.DrawImage(m_bitmap.Bitmap, new Point(x + m_offsetX, y + m_offsetY));
        }
         
        /// <summary>
        /// The offset counts toward the size, so containers reserve the empty margin to the left of
        /// and above the image; an offset of (4, 2) on a 10×10 image reports 14×12.
        /// </summary>
        public override int Width {
            get { return m_bitmap.Width + m_offsetX; }
        }

        public override int Height {
            get { return m_bitmap.Height + m_offsetY; }
        }
    }
}
