/*
 * Lays children out left to right and starts a new row when the next child would push the row past
 * m_fitTo. Draw, Width and Height each replay the same wrapping, so their results agree with one
 * another. A row exactly m_fitTo wide still fits. A child wider than m_fitTo sits alone on its own
 * row.
 */
using System;
using System.Drawing;
using System.Linq;

namespace WombatCommon.ImageHelpers {
    public class DrawableObjectFitWidth : IDrawableObject {
        private int m_fitTo;

        public DrawableObjectFitWidth(IDrawableObject parent, int fitTo) {
            m_parent = parent;
            m_fitTo = fitTo;
        }

        public override void Draw(Graphics g, int x, int y) {
            int currentX = 0;
            int lastRunHeight = 0;

            foreach (IDrawableObject obj in m_children) {
                // Example with m_fitTo 100 and children of 40×10, 40×20 and 30×15: the first two
                // share a row at y, then 80 + 30 > 100 wraps the third to y + 20.
                if (obj.Width + currentX > m_fitTo) {
                    currentX = 0;
                    y += lastRunHeight;

                    obj.Draw(g, x + currentX, y);
                    currentX += obj.Width;
                    lastRunHeight = obj.Height;
                } else {
                    obj.Draw(g, x + currentX, y);
                    currentX += obj.Width;
                    lastRunHeight = Math.Max(lastRunHeight, obj.Height);
                }
            }
        }

        public override int Width {
            get {
                int currentWidth = 0;
                int widestLine = 0;

                foreach (IDrawableObject obj in m_children) {
                    // For the same children the rows are 80 and 30 wide, so Width returns 80; a
                    // wrap with currentWidth still 0 never raises widestLine.
                    if (currentWidth + obj.Width > m_fitTo) {
                        if (currentWidth > widestLine) {
                            widestLine = currentWidth;
                        }

                        currentWidth = obj.Width;
                    } else {
                        currentWidth += obj.Width;
                    }
                }

                if (currentWidth > widestLine) {
                    widestLine = currentWidth;
                }

                return widestLine;
            }
        }

        public override int Height {
            get {
                int currentHeight = 0;
                int currentRunWidth = 0;
                int highestThisRun = 0;

                foreach (IDrawableObject obj in m_children) {
                    if (currentRunWidth + obj.Width > m_fitTo) {
                        currentHeight += highestThisRun;
                        currentRunWidth = obj.Width;
                        highestThisRun = obj.Height;
                    } else {
                        if (obj.Height > highestThisRun) {
                            highestThisRun = obj.Height;
                        }

                        currentRunWidth += obj.Width;
                    }
                }

                // Adds the last row, which the loop never closes; the example gives 20 + 15 = 35,
                // and no children gives 0.
                currentHeight += highestThisRun;

                return currentHeight;
            }
        }
    }
}
