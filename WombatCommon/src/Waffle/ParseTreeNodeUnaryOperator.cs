/*
 * Unary operator node. It computes k minus its operand as a long, where k is 1 for "!" and 0
 * otherwise.
 */
namespace WombatCommon.Waffle
{
    class ParseTreeNodeUnaryOperator : ParseTreeNode
    {
        string m_type;

        public ParseTreeNodeUnaryOperator(string type)
        {
            m_type = type;
        }

        public override void Emit(CompileContext context)
        {
            // For "!", 1 - x inverts 0 and 1, but !5 gives -4. For other operators, 0 - x negates,
            // so -7 gives -7.
            if (m_type == "!")
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldc_I8, 1L);
            else
                context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldc_I8, 0L);

            m_nodes[0].Emit(context);
            // The operand must be a boxed long; Unbox_Any throws InvalidCastException for other
            // boxed types.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Unbox_Any, typeof(long));
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Sub);
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Conv_I8);
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Box, typeof(long));
        }
        
        /// <summary>
        /// Called by ParseTreeNodeExpression.CollapseDownUnaryOperators to attach the operand that
        /// follows the operator. VerifyUnaryOperator then treats an already-filled trailing
        /// operator as invalid.
        /// </summary>
        public void AddNodeViaCollapse(ParseTreeNode node)
        {
            m_nodes.Add(node);
        }
    }
}
