/*
 * Array literal node. It emits IL that builds a List<object> from its element nodes, or, when
 * flagged empty-and-sized, passes its single child to SymbolTable.CreateBlankArray.
 */
using System;
using System.Collections.Generic;

namespace WombatCommon.Waffle
{
    class ParseTreeNodeArray : ParseTreeNode
    {
        public bool IsEmptyAndSized;

        public void AddNode(ParseTreeNode node)
        {
            m_nodes.Add(node);
        }

        /// <summary>
        /// True only when every child is a constant ParseTreeNodeExpression; an array with no
        /// children counts as constant.
        /// </summary>
        public bool IsConstant()
        {
            foreach (var node in m_nodes)
            {
                if (node is ParseTreeNodeExpression)
                {
                    if ((node as ParseTreeNodeExpression).IsConstant()) continue;
                }
                return false;
            }

            return true;
        }

        public override void Emit(CompileContext context)
        {
            if (!IsEmptyAndSized)
            {
                // The element count is passed as the list's initial capacity.
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldc_I4, m_nodes.Count);
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Newobj, typeof(List<object>).GetConstructor(new Type[] { typeof(int) }));

                for (int i = 0; i < m_nodes.Count; i++)
                {
                    // Dup keeps a list reference on the stack, because Add consumes one and
                    // returns void. For [1,2] this emits new List(2), then dup/1/Add and
                    // dup/2/Add, leaving the list on the stack.
                    context.Generator.Emit(System.Reflection.Emit.OpCodes.Dup);
                    m_nodes[i].Emit(context);
                    context.Generator.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(List<object>).GetMethod("Add", new Type[] { typeof(object) }));
                }
            }
            else
            {
                // Here m_nodes[0] supplies the single argument to CreateBlankArray, and the call's
                // result is left on the stack.
                m_nodes[0].Emit(context);
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Call, typeof(SymbolTable).GetMethod("CreateBlankArray", new Type[] { typeof(object) }));
            }
        }
    }
}
