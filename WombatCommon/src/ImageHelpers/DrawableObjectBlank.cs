/*
 * Leaf that draws nothing and only reports a fixed width and height, so containers leave that much
 * empty space in their layout.
 */
using System.Drawing;

namespace WombatCommon.ImageHelpers {
    public class DrawableObjectBlank : IDrawableObject {
        private int m_width;
        private int m_height;

        public DrawableObjectBlank(IDrawableObject parent, int width, int height) {
            m_parent = parent;
            m_width = width;
            m_height = height;
        }

        public override void Draw(Graphics g, int x, int y) {
        }

        public override int Width {
            get { return m_width; }
        }

        public override int Height {
            get { return m_height; }
        }
    }
}
