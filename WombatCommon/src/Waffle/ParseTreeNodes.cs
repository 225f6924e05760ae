/*
 * Parse-tree nodes that each emit IL into the method being generated through context.Generator. In
 * the emitted code, local 0 holds the SymbolTable and local 1 holds the current DataStreamBase.
 * Argument 4 is an IDataSource and argument 6 is the result list; the other locals and the branch
 * targets come from the CompileContext. Constructors pre-fill m_nodes with null slots so the typed
 * properties can set children in any order. Emit pushes the receiver first, then each child's
 * value in parameter order, and ends with the call.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using WombatCommon.Codec;

namespace WombatCommon.Waffle {
    /// <summary>
    /// Emits IL that reads a named value from the current stream into the symbol table. For "data"
    /// the bytes are skipped instead. Slots are 0 = amount, 1 = signature and 2 = array count.
    /// </summary>
    internal class ParseTreeNodeReadComplex : ParseTreeNode {
        private string m_name;
        private string m_type;

        public ParseTreeNodeReadComplex(string type, string name) {
            m_name = name;
            m_type = type;

            // Three slots are reserved so the accessors can index before any child is set. Slot 2,
            // the array count, is never read by Emit.
            m_nodes.Add(null);
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode AmountNode {
            get {
                return m_nodes[0];
            }
            set {
                m_nodes[0] = value;
            }
        }

        public ParseTreeNode SignatureNode {
            get {
                return m_nodes[1];
            }
            set {
                m_nodes[1] = value;
            }
        }

        public ParseTreeNode ArrayCountNode {
            get {
                return m_nodes[2];
            }
            set {
                m_nodes[2] = value;
            }
        }

        public override void Emit(CompileContext context) {
            // For "data" nothing is pushed for the table, because SeekForward needs only the
            // stream and the amount and no value is stored.
            if (m_type != "data") {
                context.Generator.Emit(OpCodes.Ldloc_0);
                context.Generator.Emit(OpCodes.Ldstr, m_name);
            }

            // For a read the stack is now table, name, stream, amount; the read call consumes
            // stream and amount and leaves the string that SymbolTable.Add needs.
            context.Generator.Emit(OpCodes.Ldloc_1);
            AmountNode.Emit(context);

            if (m_type == "data") {
                // Returning here means a SignatureNode on a "data" read is never emitted.
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("SeekForward"));
                return;
            } else if (m_type == "fixed-string") {
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("ReadFixedString"));
            } else if (m_type == "dirty-string") {
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("ReadDirtyString"));
            } else if (m_type == "pascal-string") {
                // pascal-string is read through the same ReadFixedString call as fixed-string.
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("ReadFixedString"));
            }

            if (SignatureNode != null) {
                // Dup keeps a copy of the read string in local 2 so it can still be compared after
                // Add consumes the original.
                context.Generator.Emit(OpCodes.Dup);
                context.Generator.Emit(OpCodes.Stloc_2);
            }

            context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("Add", new Type[] { typeof(string), typeof(string) }));

            if (SignatureNode != null) {
                // The value is already in the table before this check, so a mismatch still leaves
                // the name stored.
                context.Generator.Emit(OpCodes.Ldloc_2);
                SignatureNode.Emit(context);
                // Callvirt dispatches to the read string's Equals override, so contents are
                // compared, and a signature value that is not a string never matches.
                context.Generator.Emit(OpCodes.Callvirt, typeof(object).GetMethod("Equals", new Type[] { typeof(object) }));

                var label = context.Generator.DefineLabel();
                // A match falls through to the next statement; a mismatch jumps to the shared
                // m_startOfSignatureMismatch target.
                context.Generator.Emit(OpCodes.Brtrue, label);
                context.Generator.Emit(OpCodes.Br, context.m_startOfSignatureMismatch);
                context.Generator.MarkLabel(label);
            }
        }
    }

    /// <summary>
    /// Writes one value of type m_type to the function writer; slot 0 holds the value and slot 1 an
    /// optional position.
    /// </summary>
    internal class ParseTreeNodeWriteSimple : ParseTreeNode {
        private string m_type;

        public ParseTreeNodeWriteSimple(string type) {
            m_type = type;

            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode ExpressionNode {
            get {
                return m_nodes[0];
            }
            set {
                m_nodes[0] = value;
            }
        }

        public ParseTreeNode AtNode {
            get {
                return m_nodes[1];
            }
            set {
                m_nodes[1] = value;
            }
        }

        public override void Emit(CompileContext context) {
            // With an AtNode the writer is moved first through Seek(object), so the write lands at
            // that position instead of the current one.
            if (AtNode != null) {
                context.Generator.Emit(OpCodes.Ldloc, context.m_functionWriter);
                AtNode.Emit(context);
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("Seek", new Type[] { typeof(object) }));
            }

            context.Generator.Emit(OpCodes.Ldloc, context.m_functionWriter);
            ExpressionNode.Emit(context);
            // GetWriteMethod picks the DataStreamBase write method for m_type, which is called on
            // the writer with the expression value as its argument.
            context.Generator.Emit(OpCodes.Callvirt, DataStreamBase.GetWriteMethod(m_type));
        }
    }

    /// <summary>
    /// Runs a named function over a DataStreamClamp built on the current stream and makes its
    /// output the new current stream; the slots are the name, an optional size and an optional
    /// block.
    /// </summary>
    internal class ParseTreeNodeRunFunction : ParseTreeNode {
        public ParseTreeNodeRunFunction(ParseTree tree) {
            m_nodes.Add(null);
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode NameNode {
            get {
                return m_nodes[0];
            }
            set {
                m_nodes[0] = value;
            }
        }

        public ParseTreeNode SizeNode {
            get {
                return m_nodes[1];
            }
            set {
                m_nodes[1] = value;
            }
        }

        public ParseTreeNode BlockNode {
            get {
                return m_nodes[2];
            }
            set {
                m_nodes[2] = value;
            }
        }

        public override void Emit(CompileContext context) {
            // With a block, the current stream is saved on m_externalStack so it can be restored
            // once the block has read from the function's output.
            if (BlockNode != null) {
                context.Generator.Emit(OpCodes.Ldloc, context.m_externalStack);
                context.Generator.Emit(OpCodes.Ldloc_1);
                context.Generator.Emit(OpCodes.Callvirt, typeof(System.Collections.Generic.Stack<DataStreamBase>).GetMethod("Push", new Type[] { typeof(DataStreamBase) }));
            }

            // The name, viewable object and data source stay on the stack as the first three
            // RunFunction arguments while the clamp is built and stored.
            NameNode.Emit(context);
            context.Generator.Emit(OpCodes.Ldloc, context.m_viewableObject);
            context.Generator.Emit(OpCodes.Ldarg, 4);
            context.Generator.Emit(OpCodes.Ldloc_1);
            context.Generator.Emit(OpCodes.Ldc_I8, 0L);
            context.Generator.Emit(OpCodes.Box, typeof(long));
            // The clamp wraps local 1, with a boxed long 0 as its second argument, to match the
            // (DataStreamBase, object) constructor.
            context.Generator.Emit(OpCodes.Newobj, typeof(DataStreamClamp).GetConstructor(new Type[] { typeof(DataStreamBase), typeof(object) }));
            // Each node declares its own local, so repeated or nested calls never share one clamp.
            var clamp = context.Generator.DeclareLocal(typeof(DataStreamClamp));
            context.Generator.Emit(OpCodes.Stloc, clamp);

            if (SizeNode != null) {
                context.Generator.Emit(OpCodes.Ldloc, clamp);
                SizeNode.Emit(context);
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamClamp).GetMethod("Clamp", new Type[] { typeof(object) }));
            }

            context.Generator.Emit(OpCodes.Ldloc, clamp);
            context.Generator.Emit(OpCodes.Ldloc_0);
            context.Generator.Emit(OpCodes.Ldarg, 6); // result list
            context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("RunFunction", new Type[] { 
                typeof(string), 
                typeof(ViewableObject), 
                typeof(IDataSource), 
                typeof(DataStreamBase), 
                typeof(SymbolTable), 
                typeof(List<ICodec.Result>) }));
            // Castclass throws InvalidCastException if RunFunction returns anything other than a
            // DataStreamBase; null passes through.
            context.Generator.Emit(OpCodes.Castclass, typeof(DataStreamBase));
            // Without a block the output stays in local 1, so every later read in the function
            // reads the called function's output.
            context.Generator.Emit(OpCodes.Stloc_1);

            if (BlockNode != null) {
                BlockNode.Emit(context);

                context.Generator.Emit(OpCodes.Ldloc, context.m_externalStack);
                context.Generator.Emit(OpCodes.Callvirt, typeof(System.Collections.Generic.Stack<DataStreamBase>).GetMethod("Pop", new Type[] { }));
                // Pop restores the stream saved before the call, undoing the swap for the code
                // after the block.
                context.Generator.Emit(OpCodes.Stloc_1);
            }
        }
    }

    /// <summary>
    /// Instead of calling RunFunction, wraps the current bottom data source in a
    /// DataSourceRunFunction with the name and table and stores it back. Each such node layers
    /// another source over the previous one, so the last one emitted is outermost.
    /// </summary>
    internal class ParseTreeNodeRunFunctionDeferred : ParseTreeNode {
        public ParseTreeNodeRunFunctionDeferred() {
            m_nodes.Add(null);
        }

        public ParseTreeNode NameNode {
            get {
                return m_nodes[0];
            }
            set {
                m_nodes[0] = value;
            }
        }

        public override void Emit(CompileContext context) {
            context.Generator.Emit(OpCodes.Ldloc, context.m_fileDataSourceBottom);
            NameNode.Emit(context);
            context.Generator.Emit(OpCodes.Ldloc_0);
            context.Generator.Emit(OpCodes.Newobj, typeof(DataSourceRunFunction).GetConstructor(new Type[] { typeof(IDataSource), typeof(object), typeof(SymbolTable) }));
            context.Generator.Emit(OpCodes.Stloc, context.m_fileDataSourceBottom);
        }
    }

    internal class ParseTreeNodeSkipIf : ParseTreeNode {
        public ParseTreeNodeSkipIf() {
            m_nodes.Add(null);
        }

        /// <summary>
        /// Example: a condition of 0 falls through to the next statement, while 5 branches to
        /// context.m_currentSkipIf. The value must be a boxed Int64; Unbox_Any throws
        /// InvalidCastException for any other boxed type, such as an int.
        /// </summary>
        public override void Emit(CompileContext context) {
            var skipLabel = context.Generator.DefineLabel();

            ConditionNode.Emit(context);
            context.Generator.Emit(OpCodes.Unbox_Any, typeof(Int64));
            context.Generator.Emit(OpCodes.Brfalse, skipLabel);
            context.Generator.Emit(OpCodes.Br, context.m_currentSkipIf);
            context.Generator.MarkLabel(skipLabel);
        }

        /* Nodes */
        public ParseTreeNode ConditionNode {
            get {
                return m_nodes[0];
            }
            set {
                m_nodes[0] = value;
            }
        }
    }

    /// <summary>
    /// Builds a SymbolTable.Table expression whose only children are the rows added through AddRow;
    /// the finished table is left on the stack as the node's value, and no rows gives an empty
    /// table.
    /// </summary>
    internal class ParseTreeNodeTable : ParseTreeNode {
        public override void Emit(CompileContext context) {
            var local = context.Generator.DeclareLocal(typeof(SymbolTable.Table));
            context.Generator.Emit(OpCodes.Newobj, typeof(SymbolTable.Table).GetConstructor(new Type[] { }));
            context.Generator.Emit(OpCodes.Stloc, local);

            for (int i = 0; i < m_nodes.Count; i++) {
                // Each row expects the table already on the stack as the receiver of its Add call.
                context.Generator.Emit(OpCodes.Ldloc, local);
                m_nodes[i].Emit(context);
            }

            context.Generator.Emit(OpCodes.Ldloc, local);
        }

        public void AddRow(ParseTreeNodeTableRow row) {
            m_nodes.Add(row);
        }
    }

    internal class ParseTreeNodeTableRow : ParseTreeNode {
        public ParseTreeNodeTableRow(ParseTree tree) {
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode KeyNode {
            get {
                return m_nodes[0];
            }
            set {
                m_nodes[0] = value;
            }
        }

        public ParseTreeNode ValueNode {
            get {
                return m_nodes[1];
            }
            set {
                m_nodes[1] = value;
            }
        }

        /// <summary>
        /// Pushes key and then value on top of the table that ParseTreeNodeTable loaded, so Add
        /// receives them in that order; both slots must be set before Emit.
        /// </summary>
        public override void Emit(CompileContext context) {
            KeyNode.Emit(context);
            ValueNode.Emit(context);
            context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable.Table).GetMethod("Add", new Type[] { typeof(object), typeof(object) }));
        }
    }

    internal class ParseTreeNodeWriteFrequency : ParseTreeNode {
        public ParseTreeNodeWriteFrequency() {
            m_nodes.Add(null); // Time
            m_nodes.Add(null); // Frequency
            m_nodes.Add(null); // FrequencyDivisor
        }

        public ParseTreeNode TimeNode {
            get {
                return m_nodes[0];
            }
            set {
                m_nodes[0] = value;
            }
        }

        public ParseTreeNode FrequencyNode {
            get {
                return m_nodes[1];
            }
            set {
                m_nodes[1] = value;
            }
        }

        public ParseTreeNode FrequencyDivisorNode {
            get {
                return m_nodes[2];
            }
            set {
                m_nodes[2] = value;
            }
        }

        /// <summary>
        /// Uses the slots directly, in the order of WriteFrequency's three parameters; every slot
        /// must be set, since none is null-checked.
        /// </summary>
        public override void Emit(CompileContext context) {
            context.Generator.Emit(OpCodes.Ldloc, context.m_functionWriter);
            m_nodes[0].Emit(context);
            m_nodes[1].Emit(context);
            m_nodes[2].Emit(context);
            context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("WriteFrequency", new Type[] { typeof(object), typeof(object), typeof(object) }));
        }
    }

    internal class ParseTreeNodeWriteStreamFunc : ParseTreeNode {
        public string Param0Name = null, Param1Name = null;
        private string m_name;

        public ParseTreeNodeWriteStreamFunc(string name) {
            m_nodes.Add(null);
            m_nodes.Add(null);

            m_name = name;
        }

        public ParseTreeNode Param0Node {
            get {
                return m_nodes[0];
            }
            set {
                m_nodes[0] = value;
            }
        }

        public ParseTreeNode Param1Node {
            get {
                return m_nodes[1];
            }
            set {
                m_nodes[1] = value;
            }
        }

        public override void Emit(CompileContext context) {
            // Only the name "fill" selects Fill; any other name emits Copy, and both parameter
            // slots are required and passed in slot order.
            if (m_name == "fill") {
                context.Generator.Emit(OpCodes.Ldloc, context.m_functionWriter);
                m_nodes[0].Emit(context);
                m_nodes[1].Emit(context);
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("Fill", new Type[] { typeof(object), typeof(object) }));
            } else {
                context.Generator.Emit(OpCodes.Ldloc, context.m_functionWriter);
                m_nodes[0].Emit(context);
                m_nodes[1].Emit(context);
                context.Generator.Emit(OpCodes.Callvirt, typeof(DataStreamBase).GetMethod("Copy", new Type[] { typeof(object), typeof(object) }));
            }
        }
    }
}
