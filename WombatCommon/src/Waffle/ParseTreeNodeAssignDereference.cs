/*
 * Assignment through a subscript, emitted as a call to InternalOperations.DerefAssign.
 */
namespace WombatCommon.Waffle
{
    class ParseTreeNodeAssignDereference : ParseTreeNode
    {
        public ParseTreeNodeAssignDereference()
        {
            // Slot 0 is the value to assign and slot 1 is the subscript.
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public override void Emit(CompileContext context)
        {
            // The subscript is emitted before the value, the reverse of slot order. Because
            // DerefAssign takes three objects, these two emissions together must leave three
            // values, with the value last.
            SubscriptNode.Emit(context);
            ValueToAssignNode.Emit(context);

            context.Generator.Emit(System.Reflection.Emit.OpCodes.Call, typeof(InternalOperations).GetMethod("DerefAssign", new System.Type[] { typeof(object), typeof(object), typeof(object) }));
        }

        public ParseTreeNode ValueToAssignNode { get { return m_nodes[0]; } set { m_nodes[0] = value; } }
        public ParseTreeNode SubscriptNode { get { return m_nodes[1]; } set { m_nodes[1] = value; } }
    }
}
