/*
 * Integer literal node.
 */
namespace WombatCommon.Waffle
{
    class ParseTreeNodeNumber : ParseTreeNode
    {
        long m_value;

        public ParseTreeNodeNumber(long value)
        {
            m_value = value;
        }

        public override void Emit(CompileContext context)
        {
            // Numbers are always pushed as a boxed long, the object form that the
            // InternalOperations helpers take.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldc_I8, m_value);
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Box, typeof(long));
        }
    }
}
