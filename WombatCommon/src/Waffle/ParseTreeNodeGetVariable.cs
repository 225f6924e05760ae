/*
 * Variable read. A loop counter local takes priority; otherwise the value comes from
 * SymbolTable.GetOrThrow on the current table.
 */
using System.Reflection.Emit;
namespace WombatCommon.Waffle
{
    class ParseTreeNodeGetVariable : ParseTreeNode
    {
        string m_name;

        public ParseTreeNodeGetVariable(string name)
        {
            m_name = name;
        }

        public override void Emit(CompileContext context)
        {
            // Loop counters live in long locals and are boxed, so the result matches the
            // boxed-long form of numbers.
            if (context.m_loopIndexer.ContainsKey(m_name))
            {
                context.Generator.Emit(OpCodes.Ldloc, context.m_loopIndexer[m_name]);
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Box, typeof(long));
            }
            else
            {
                context.GenerateLoadSymbols();
                context.Generator.Emit(OpCodes.Ldstr, m_name);
                // GetOrThrow is looked up by name on the table in local 0, so it resolves through
                // whichever scope is current.
                context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("GetOrThrow", new System.Type[] { typeof(string) }));

                // A child, such as a dereference, is emitted after the fetched value so that it
                // operates on it.
                if (m_nodes.Count != 0)
                    m_nodes[0].Emit(context);
            }
        }
    }
}
