/*
 * Statement block. It can be skipped at run time unless argument 2 equals its WUID, and it can
 * open a named symbol-table scope around its children. During emission it also records, per WUID
 * block, the set gathered in m_currentWUIDCodecs into the container's MediaTypes.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
namespace WombatCommon.Waffle
{
    class ParseTreeNodeBlock : ParseTreeNode
    {
        string m_name;
        /// <summary>
        /// When set, the block is tied to one WUID and its body runs only for that WUID.
        /// </summary>
        WUIDContainer m_WUIDContainer;

        public ParseTreeNodeBlock()
        {
            m_name = null;
        }

        public ParseTreeNodeBlock(string name)
        {
            m_name = name;
        }

        public void AddNode(ParseTreeNode node)
        {
            m_nodes.Add(node);
        }

        public WUIDContainer WUIDContainer { get { return m_WUIDContainer; } set { m_WUIDContainer = value; } }

        public override void Emit(CompileContext context)
        {
            // The label is defined unconditionally but marked only in the WUID case.
            var skipLabel = context.Generator.DefineLabel();

            if (WUIDContainer != null)
            {
                // Clearing here means the snapshot below holds only what this block's children
                // add.
                context.m_currentWUIDCodecs.Clear();

                // Argument 2 of the generated method is compared with this block's WUID string via
                // object.Equals. A false result (0) branches past the whole body.
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_2);
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldstr, WUIDContainer.m_WUID);
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(object).GetMethod("Equals", new System.Type[] { typeof(object) }));
                context.Generator.Emit(OpCodes.Ldc_I4_0);
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Beq, skipLabel);
            }

            // The scope is entered after the WUID test, so a skip bypasses both entering and
            // leaving the scope and local 0 stays balanced.
            if (m_name != null)
            {
                context.GenerateLoadSymbols();
                context.Generator.Emit(OpCodes.Ldstr, m_name);
                // AddOrReturnScopeDown(name) gives the child table, which becomes the current
                // table in local 0.
                context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("AddOrReturnScopeDown", new System.Type[] { typeof(string) }));
                context.Generator.Emit(OpCodes.Stloc_0);
            }

            foreach (var node in m_nodes)
                node.Emit(context);

            if (m_name != null)
            {
                context.GenerateSymbolTableSetToParent();
            }

            if (WUIDContainer != null)
            {
                // This snapshot is taken at emission time, regardless of which run-time branch is
                // taken.
                context.Generator.MarkLabel(skipLabel);

                WUIDContainer.MediaTypes = new HashSet<string>(context.m_currentWUIDCodecs);
                context.m_currentWUIDCodecs.Clear();
            }
        }
    }
}
