/*
 * Base of a tree of drawable nodes, where each node has a parent, a child list and an optional Tag
 * used to find or prune subtrees.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WombatCommon.ImageHelpers {
    public abstract class IDrawableObject {
        public string Tag = null;
        public List<IDrawableObject> m_children = new List<IDrawableObject>();
        public IDrawableObject m_parent = null;

        public abstract void Draw(Graphics g, int x, int y);
        public DrawableObjectBitmap AddBitmap(DirectBitmap bitmap, int offsetX, int offsetY) {
            DrawableObjectBitmap wrapper = new DrawableObjectBitmap(this, bitmap, offsetX, offsetY);
            m_children.Add(wrapper);
            return wrapper;
        }

        public abstract int Width { get;  }
        public abstract int Height { get; }

        /// <summary>
        /// Checks this node and then all descendants depth first; since Tag defaults to null,
        /// HasAny(null) matches any untagged node.
        /// </summary>
        public bool HasAny(string tag) {
            if (Tag == tag) {
                return true;
            }

            foreach (IDrawableObject obj in m_children) {
                if (obj.HasAny(tag)) {
                    return true;
                }
            }

            return false;
        }

        public void RemoveAll(string tag) {
            // Removes matching direct children together with their whole subtrees and recurses
            // into the rest. i only advances past kept children, because RemoveAt shifts the next
            // child into slot i. This node's own Tag is never checked.
            int i = 0;
            while( i < m_children.Count) {
                if (m_children[i].Tag == tag) {
                    m_children.RemoveAt(i);
                } else {
                    m_children[i].RemoveAll(tag);
                    i++;
                }
            }
        }
    }
}
