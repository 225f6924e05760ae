/*
 * Holds the parsed program: a root block, created empty on construction, and a list of WUID
 * containers.
 */
using System.Collections.Generic;

namespace WombatCommon.Waffle
{
    class ParseTree
    {
        public ParseTreeNodeBlock m_rootNode;
        public List<WUIDContainer> m_WUIDs = new List<WUIDContainer>();

        public ParseTree()
        {
            m_rootNode = new ParseTreeNodeBlock();
        }
    }
}
