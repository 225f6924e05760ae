/*
 * Compiles a read of one simple value, or an array of them, from the current stream in local 1.
 * The value can be stored in the current scope under a name and checked against an expected
 * signature.
 */
using System;
using System.Reflection.Emit;

namespace WombatCommon.Waffle
{
    internal class ParseTreeNodeReadSimple : ParseTreeNode
    {
        /// <summary>
        /// Type keyword for the stream: it selects the read method for single values and is passed
        /// on as a string for arrays.
        /// </summary>
        private string m_type;
        private string m_name;

        public ParseTreeNodeReadSimple(string type, string name)
        {
            m_name = name;
            m_type = type;
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode SignatureNode
        {
            get { return m_nodes[0]; }
            set { m_nodes[0] = value; }
        }

        public ParseTreeNode ArrayCountNode
        {
            get { return m_nodes[1]; }
            set { m_nodes[1] = value; }
        }


        public override void Emit(CompileContext context)
        {
            if (m_name != null)
            {
                // Pushed ahead of the value because SymbolTable.Add takes the table as receiver
                // and the name before the value.
                context.Generator.Emit(OpCodes.Ldloc_0);
                context.Generator.Emit(OpCodes.Ldstr, m_name);
            }
            context.Generator.Emit(OpCodes.Ldloc_1);

            // Read data
            if (ArrayCountNode == null)
            {
                context.Generator.Emit(OpCodes.Callvirt, DataStreamBase.GetReadMethod(m_type));

                // Box, since everything must be in long format
                if (m_type != "string")
                    context.Generator.Emit(OpCodes.Box, typeof(long));
            }
            else
            {
                context.Generator.Emit(OpCodes.Ldstr, m_type);
                ArrayCountNode.Emit(context);
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("ReadSimpleArray", new Type[] { typeof(string), typeof(object) }));
            }
            
            // Duplicate right away for signature checker
            if (SignatureNode != null)
            {
                context.Generator.Emit(OpCodes.Dup);
                // Copied into local 2 before Add consumes the value, so the comparison below still
                // has it.
                context.Generator.Emit(OpCodes.Stloc_2);
            }
            
            // Add it to the symbol table
            if (m_name != null)
            {
                context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("Add", new Type[] { typeof(string), typeof(object) }));
            }
            
            // Check signature
            if (SignatureNode != null)
            {
                context.Generator.Emit(OpCodes.Ldloc_2);
                SignatureNode.Emit(context);
                context.Generator.Emit(OpCodes.Callvirt, typeof(object).GetMethod("Equals", new Type[] { typeof(object) }));
                var yesLabel = context.Generator.DefineLabel();
                // A match continues with the next statement; otherwise execution jumps to the
                // signature-mismatch handler held in the compile context.
                context.Generator.Emit(OpCodes.Brtrue, yesLabel);
                context.Generator.Emit(OpCodes.Br, context.m_startOfSignatureMismatch);
                context.Generator.MarkLabel(yesLabel);
            }
        }
    }
}
