/*
 * Compiles an if statement whose condition is a boxed long: zero takes the false branch, and any
 * other value takes the true branch.
 */
using System.Reflection.Emit;
using WombatCommon.Codec;

namespace WombatCommon.Waffle
{
    internal class ParseTreeNodeIf : ParseTreeNode
    {
        public ParseTreeNodeIf()
        {
            m_nodes.Add(null);
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode ExpressionNode
        {
            get { return m_nodes[0]; }
            set { m_nodes[0] = value; }
        }

        public ParseTreeNode TrueNode
        {
            get { return m_nodes[1]; }
            set { m_nodes[1] = value; }
        }

        public ParseTreeNode FalseNode
        {
            get { return m_nodes[2]; }
            set { m_nodes[2] = value; }
        }

        public override void Emit(CompileContext context)
        {
            var falseLabel = context.Generator.DefineLabel();
            ExpressionNode.Emit(context);
            context.Generator.Emit(OpCodes.Unbox_Any, typeof(long));
            context.Generator.Emit(OpCodes.Brfalse, falseLabel);
            TrueNode.Emit(context);
            // The jump over the false branch is emitted only when a false branch exists; otherwise
            // the false label sits directly after the true branch, and both paths fall through to
            // the following code.
            Label? endLabel = null;
            if (FalseNode != null)
            {
                endLabel = context.Generator.DefineLabel();
                context.Generator.Emit(OpCodes.Br, endLabel.Value);
            }
            context.Generator.MarkLabel(falseLabel);
            
            if (FalseNode != null)
            {
                FalseNode.Emit(context);
                context.Generator.MarkLabel(endLabel.Value);
            }
        }
    }
}
