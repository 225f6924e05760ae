/*
 * A layout node that overlays its children on one origin, recomputing its size from them each time
 * Width or Height is read.
 */
using System.Drawing;

namespace WombatCommon.ImageHelpers {
    /// <summary>
    /// Overlays all children at the same origin. The size is the largest child extent on each axis.
    /// </summary>
    public class DrawableObjectStack : IDrawableObject {
        public DrawableObjectStack(IDrawableObject parent) {
            m_parent = parent;
        }

        /// <summary>
        /// Children are drawn in list order with no offset, so a later child covers an earlier one
        /// where they overlap.
        /// </summary>
        public override void Draw(Graphics g, int x, int y) {
            foreach (IDrawableObject obj in m_children) {
                obj.Draw(g, x, y);
            }
        }
         
        public override int Width {
            get {
                // Width and height may come from different children: sizes 5×1 and 2×9 give 5×9.
                // With no children, both are 0.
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
                int largest = 0;

                foreach (IDrawableObject obj in m_children) {
                    if (obj.Height > largest) {
                        largest = obj.Height;
                    }
                }

                return largest;
            }
        }
    }
}
