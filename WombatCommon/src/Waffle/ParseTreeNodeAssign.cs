/*
 * Assignment node: emits SymbolTable.SetLocal(name, value) on the table in local 0.
 */
using System.Reflection.Emit;
namespace WombatCommon.Waffle
{
    class ParseTreeNodeAssign : ParseTreeNode
    {
        string m_name;

        public ParseTreeNodeAssign(string name)
        {
            m_name = name;
            // Reserves slot 0 so the ExpressionNode setter can index it.
            m_nodes.Add(null);
        }

        public ParseTreeNode ExpressionNode { get { return m_nodes[0]; } set { m_nodes[0] = value; } }

        public override void Emit(CompileContext context)
        {
            // The stack order is table, name, then value, which matches the instance call
            // SetLocal(string, object).
            context.GenerateLoadSymbols();
            context.Generator.Emit(OpCodes.Ldstr, m_name);

            ExpressionNode.Emit(context);

            context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("SetLocal", new System.Type[] { typeof(string), typeof(object) }));
        }
    }
}
