/*
 * Stacks children top to bottom at the same x, each one placed below the sum of the heights above
 * it. The layout is as wide as its widest child and as tall as all heights added together, and 0×0
 * when it has no children.
 */
using System.Drawing;

namespace WombatCommon.ImageHelpers {
    public class DrawableObjectVertical : IDrawableObject {
        public DrawableObjectVertical(IDrawableObject parent) {
            m_parent = parent;
        }

        public override void Draw(Graphics g, int x, int y) {
            foreach (IDrawableObject obj in m_children) {
                obj.Draw(g, x, y);
                y += obj.Height;
            }
        }

        public override int Width {
            get {
                int largest = 0;

                foreach (IDrawableObject obj in m_children) {
                    if (obj.Width > largest) {
                        largest = obj.Width;
                    }
                }

                return largest;
            }
        }

        public override int Height {
            get {
                int size = 0;

                foreach (IDrawableObject obj in m_children) {
                    size += obj.Height;
                }

                return size;
            }
        }
    }
}
