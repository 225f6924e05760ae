/*
 * Compiles a named function so that the generated method, when asked for this name, runs only the
 * function body and returns the memory stream it wrote.
 */
using System;
using System.Reflection.Emit;
using WombatCommon.Codec;

namespace WombatCommon.Waffle
{
    internal class ParseTreeNodeFunction : ParseTreeNode
    {
        private string m_name;

        public ParseTreeNodeFunction(string name)
        {
            m_name = name;
            m_nodes.Add(null);
        }

        public ParseTreeNode BlockNode
        {
            get { return m_nodes[0]; }
            set { m_nodes[0] = value; }
        }

        public override void Emit(CompileContext context)
        {
            // If by the name, compile
            context.Generator.Emit(OpCodes.Ldarg_2);
            context.Generator.Emit(OpCodes.Ldstr, m_name);
            // Argument 2 holds the requested name; for any other name Equals yields false and the
            // body below is skipped.
            context.Generator.Emit(OpCodes.Callvirt, typeof(Object).GetMethod("Equals", new Type[] { typeof(object) }));
            context.Generator.Emit(OpCodes.Ldc_I4_0);
            var skipFunctionLabel = context.Generator.DefineLabel();
            context.Generator.Emit(OpCodes.Beq, skipFunctionLabel);

            // Make new datasource
            context.m_functionWriter = context.Generator.DeclareLocal(typeof(DataStreamMemory));
            context.Generator.Emit(OpCodes.Newobj, typeof(DataStreamMemory).GetConstructor(new Type[] { }));
            context.Generator.Emit(OpCodes.Stloc, context.m_functionWriter);

            BlockNode.Emit(context);
            context.Generator.Emit(OpCodes.Ldloc, context.m_functionWriter);
            // Returning here ends the method for a matching name; code after the label only runs
            // when the name did not match.
            context.Generator.Emit(OpCodes.Ret);


            context.Generator.MarkLabel(skipFunctionLabel);
        }
    }
}
