/*
 * Restricts the data stream in local 1 to a window for the duration of a block. It wraps the
 * current stream in a DataStreamClamp, runs the block against it, then puts back the value that
 * GetParent returns.
 */
namespace WombatCommon.Waffle
{
    class ParseTreeNodeRestrictDatasource : ParseTreeNode
    {
        public ParseTreeNodeRestrictDatasource()
        {
            // Slots are at, size, then block. At and size may be null, but the block slot is
            // emitted unconditionally.
            m_nodes.Add(null);
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode AtNode { get { return m_nodes[0]; } set { m_nodes[0] = value; } }
        public ParseTreeNode SizeNode { get { return m_nodes[1]; } set { m_nodes[1] = value; } }
        public ParseTreeNode BlockNode { get { return m_nodes[2]; } set { m_nodes[2] = value; } }

        public override void Emit(CompileContext context)
        {
            // The current stream is the first constructor argument of the clamp.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldloc_1);
            //index
            if (AtNode != null)
                AtNode.Emit(context);
            else
            {
                // With no at expression, the offset defaults to boxed 0L.
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldc_I8, 0L);
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Box, typeof(long));
            }
            //size
            if (SizeNode != null)
            {
                SizeNode.Emit(context);
                // With a size, the three-argument constructor is used; for example, with no at and
                // size 16 this emits new DataStreamClamp(stream, 0L, 16L).
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Newobj, typeof(DataStreamClamp).GetConstructor(new System.Type[] { typeof(DataStreamBase), typeof(object), typeof(object) }));
            }
            else
            {
                // Without a size, only the stream and offset are passed.
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Newobj, typeof(DataStreamClamp).GetConstructor(new System.Type[] { typeof(DataStreamBase), typeof(object) }));
            }

            // The clamp replaces local 1, so every stream access in the block goes through it.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Stloc_1);

            m_nodes[2].Emit(context);

            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldloc_1);
            // The clamp's parent is stored back into local 1 after the block, undoing the
            // replacement made above.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("GetParent"));
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Stloc_1);
        }
    }
}
