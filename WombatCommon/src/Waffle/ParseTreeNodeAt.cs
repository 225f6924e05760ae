/*
 * Moves the data stream in local 1 to a location. With a block, it saves the position first and
 * restores it after the block, so the move is scoped; without a block, the seek stays in effect.
 */
using System;

namespace WombatCommon.Waffle
{
    class ParseTreeNodeAt : ParseTreeNode
    {
        public ParseTreeNodeAt()
        {
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode LocationNode { get { return m_nodes[0]; } set { m_nodes[0] = value; } }
        public ParseTreeNode BlockNode { get { return m_nodes[1]; } set { m_nodes[1] = value; } }

        public override void Emit(CompileContext context)
        {
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldloc_1);
            if (BlockNode != null)
            {
                // Dup gives SeekPush its own stream reference and leaves the original for Seek.
                // The position is saved before the seek changes it.
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Dup);
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("SeekPush", new System.Type[] { }));
            }

            LocationNode.Emit(context);

            // Seek receives the boxed location object produced by LocationNode.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("Seek", new System.Type[] { typeof(object) }));

            if (BlockNode != null)
            {
                BlockNode.Emit(context);

                // The stream is reloaded from local 1 so that SeekPop restores the position saved
                // before the block.
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldloc_1);
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("SeekPop", new System.Type[] { }));
            }
        }
    }
}
