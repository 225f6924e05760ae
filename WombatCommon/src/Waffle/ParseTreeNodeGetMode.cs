/*
 * Pushes argument 3 of the generated method as a boxed long.
 */
namespace WombatCommon.Waffle
{
    class ParseTreeNodeGetMode : ParseTreeNode
    {
        public override void Emit(CompileContext context)
        {
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldarg_3);
            // Widening to long before boxing gives the same boxed-long form that number literals
            // produce.
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Conv_I8);
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Box, typeof(long));
        }
    }
}
