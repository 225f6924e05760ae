/*
 * Dereference suffix. It applies InternalOperations.Dereference to a value already on the stack,
 * then optionally chains another suffix.
 */
namespace WombatCommon.Waffle
{
    class ParseTreeNodeDereference : ParseTreeNode
    {
        public override void Emit(CompileContext context)
        {
            // Dereference takes two objects but this node pushes only m_nodes[0]. The first
            // argument is what preceding code left, such as the value ParseTreeNodeGetVariable
            // fetches before emitting its child.
            m_nodes[0].Emit(context);
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Call, typeof(InternalOperations).GetMethod("Dereference", new System.Type[] { typeof(object), typeof(object) }));

            // A second child is emitted after the call, so it applies to the dereferenced result.
            if (m_nodes.Count != 1)
                m_nodes[1].Emit(context);
        }

        public void AddNode(ParseTreeNode node)
        {
            m_nodes.Add(node);
        }
    }
}
