/*
 * Existence test: calls InternalOperations.Exists with the expression value and the ViewableObject
 * local.
 */
namespace WombatCommon.Waffle
{
    class ParseTreeNodeExists : ParseTreeNode
    {
        public ParseTreeNodeExists()
        {
            m_nodes.Add(null);
        }

        public ParseTreeNode ExpressionNode { get { return m_nodes[0]; } set { m_nodes[0] = value; } }

        public override void Emit(CompileContext context)
        {
            m_nodes[0].Emit(context);

            // context.m_viewableObject must already be declared before this node is emitted,
            // because its local is loaded directly here.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldloc, context.m_viewableObject);

            context.Generator.Emit(System.Reflection.Emit.OpCodes.Call, typeof(InternalOperations).GetMethod("Exists", new System.Type[] { typeof(object), typeof(ViewableObject) }));
        }
    }
}
