/*
 * String literal node; it pushes its text as a string object.
 */
namespace WombatCommon.Waffle
{
    class ParseTreeNodeString : ParseTreeNode
    {
        string m_value;

        public ParseTreeNodeString(string value)
        {
            m_value = value;
        }

        public override void Emit(CompileContext context)
        {
            context.Generator.Emit(System.Reflection.Emit.OpCodes.Ldstr, m_value);
        }

        /// <summary>
        /// Returns the raw text, which ParseTreeNodeExpression.CompileTimeResolveToString uses to
        /// read a name at compile time.
        /// </summary>
        public override string ToString()
        {
            return m_value;
        }
    }
}
