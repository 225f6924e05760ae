/*
 * Emits construction of a Module.FindWUIDResult from a name and an optional symbol table, then
 * returns it from the generated method.
 */
using System;

namespace WombatCommon.Waffle
{
    class ParseTreeNodeMarkWUID : ParseTreeNode
    {
        /// <summary>
        /// Slot 0 is the name and slot 1 an optional override symbol.
        /// </summary>
        public ParseTreeNode NameNode { get { return m_nodes[0]; } set { m_nodes[0] = value; } }
        public ParseTreeNode OverrideSymbolNode { get { return m_nodes[1]; } set { m_nodes[1] = value; } }

        public ParseTreeNodeMarkWUID()
        {
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public override void Emit(CompileContext context)
        {
            m_nodes[0].Emit(context);

            // With no override, the SymbolTable argument is null.
            if (m_nodes[1] == null)
            {
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldnull);
            }
            else
            {
                m_nodes[1].Emit(context);
                context.GenerateLoadSymbols();
            }

            context.Generator.Emit(System.Reflection.Emit.OpCodes.Newobj, typeof(Module.FindWUIDResult).GetConstructor(new Type[] { typeof(string), typeof(SymbolTable) }));

            // Ret ends the generated method here, so IL emitted after this node in the same path
            // does not run.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ret);
        }
    }
}
