/*
 * Declaration node: emits SymbolTable.Add(name, value) on the table in local 0. Assignment, by
 * contrast, uses SetLocal.
 */
using System.Reflection.Emit;
namespace WombatCommon.Waffle
{
    class ParseTreeNodeDeclare : ParseTreeNode
    {
        string m_name;

        public ParseTreeNodeDeclare(string name)
        {
            m_name = name;
            // Reserves slot 0 for ExpressionNode.
            m_nodes.Add(null);
        }

        public string Name { get { return m_name; } }

        public ParseTreeNode ExpressionNode { get { return m_nodes[0]; } set { m_nodes[0] = value; } }

        public override void Emit(CompileContext context)
        {
            // The stack is pushed as table, name, value for the instance call Add(string, object).
            context.GenerateLoadSymbols();
            context.Generator.Emit(OpCodes.Ldstr, m_name);

            ExpressionNode.Emit(context);

            context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("Add", new System.Type[] { typeof(string), typeof(object) }));
        }
    }
}
