/*
 * Compiles a log statement: at run time the expression's value is passed as an object to
 * InternalOperations.Log.
 */
using System;
using System.Reflection.Emit;
using WombatCommon.Codec;

namespace WombatCommon.Waffle
{
    internal class ParseTreeNodeLog : ParseTreeNode
    {
        public ParseTreeNodeLog()
        {
            m_nodes.Add(null);
        }

        public ParseTreeNode ExpressionNode
        {
            get { return m_nodes[0]; }
            set { m_nodes[0] = value; }
        }

        public override void Emit(CompileContext context)
        {
            m_nodes[0].Emit(context);
            context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Log", new Type[] { typeof(object) }));
        }
    }
}
