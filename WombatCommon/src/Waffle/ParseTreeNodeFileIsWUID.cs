/*
 * Stores the child's value in the current symbol table under the fixed key "__@__WUID".
 * ConvertWUIDInFile creates this node inside files.
 */
namespace WombatCommon.Waffle
{
    class ParseTreeNodeFileIsWUID : ParseTreeNode
    {
        public override void Emit(CompileContext context)
        {
            // Pushes the table, key and value in the order that SymbolTable.Add(string, object)
            // expects.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldstr, "__@__WUID");
            m_nodes[0].Emit(context);

            context.Generator.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(SymbolTable).GetMethod("Add", new System.Type[] { typeof(string), typeof(object) }));
        }
    }
}
