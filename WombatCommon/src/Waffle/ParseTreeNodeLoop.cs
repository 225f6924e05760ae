/*
 * Emits three loop shapes: a counted loop, one tested before each pass and one tested after.
 * Counts and conditions arrive as boxed longs and are unboxed here. When a loop names a variable,
 * a long local counts finished passes. While the block is emitted, that name maps to the local in
 * the compile context, and after each continuing pass the new count is also written to the current
 * symbol table. The static emitters are shared with file statements, which pass their own pass
 * callback and ask for skip-if targets to be set.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using WombatCommon.Codec;

namespace WombatCommon.Waffle
{
    internal class ParseTreeNodeLoop : ParseTreeNode
    {
        /// <summary>
        /// Selects which emitter Emit uses; a value not handled by the switch emits nothing.
        /// </summary>
        private LoopMode m_loopMode;

        public ParseTreeNodeLoop(LoopMode loopMode)
        {
            m_loopMode = loopMode;
            m_nodes.Add(null);
            m_nodes.Add(null);
            m_nodes.Add(null);
        }

        public ParseTreeNode ExpressionNode
        {
            get { return m_nodes[0]; }
            set { m_nodes[0] = value; }
        }

        public ParseTreeNode BlockNode
        {
            get { return m_nodes[1]; }
            set { m_nodes[1] = value; }
        }

        public ParseTreeNode VariableNode
        {
            get { return m_nodes[2]; }
            set { m_nodes[2] = value; }
        }

        public static void EmitOnceExpression(CompileContext context, ParseTreeNode expression, Action<CompileContext> blockCallback, bool isFileNode, string variableName)
        {
            var loopLabel = context.Generator.DefineLabel();
            var exitLabel = context.Generator.DefineLabel();
            var skipLabel = context.Generator.DefineLabel();

            // Only file statements redirect skip-if, so an ordinary loop nested inside one keeps
            // the target of the enclosing file statement.
            if (isFileNode)
            {
                context.m_currentSkipIf = skipLabel;
            }

            expression.Emit(context);
            context.Generator.Emit(OpCodes.Unbox_Any, typeof(long));
            // The count is truncated to 32 bits, so a value outside int range wraps before the
            // test; for example, 4294967297 becomes 1.
            context.Generator.Emit(OpCodes.Conv_I4);
            var remaining = context.Generator.DeclareLocal(typeof(int));
            context.Generator.Emit(OpCodes.Stloc, remaining);
            LocalBuilder index = null;

            if (variableName != null)
            {
                index = context.Generator.DeclareLocal(typeof(long));
                context.Generator.Emit(OpCodes.Ldc_I8, 0L);
                context.Generator.Emit(OpCodes.Stloc, index);

                // The name resolves to this local only while the block is emitted; it is removed
                // again below.
                context.m_loopIndexer.Add(variableName, index);
            }

            context.Generator.MarkLabel(loopLabel);

            context.Generator.Emit(OpCodes.Ldloc, remaining);
            context.Generator.Emit(OpCodes.Ldc_I4_0);
            // Runs no pass for a count of zero or less; for a count of 3 the test sees 3, 2 and 1,
            // then exits on 0.
            context.Generator.Emit(OpCodes.Ble, exitLabel);
            blockCallback.Invoke(context);

            // Skip-if from a file statement lands here, past the rest of the pass but before the
            // decrement, so a cut-short pass still counts toward the total.
            context.Generator.MarkLabel(skipLabel);

            context.Generator.Emit(OpCodes.Ldloc, remaining);
            context.Generator.Emit(OpCodes.Ldc_I4_1);
            context.Generator.Emit(OpCodes.Sub);
            context.Generator.Emit(OpCodes.Stloc, remaining);

            if (variableName != null)
            {
                // The local is incremented and then written to the symbol table, so both hold the
                // number of finished passes: the local reads 0 during the first pass, both read 1
                // during the second, and so on.
                context.GenerateLoadSymbols();
                context.Generator.Emit(OpCodes.Ldstr, variableName);
                context.Generator.Emit(OpCodes.Ldloc, index);
                context.Generator.Emit(OpCodes.Ldc_I8, 1L);
                context.Generator.Emit(OpCodes.Add);
                context.Generator.Emit(OpCodes.Stloc, index);
                context.Generator.Emit(OpCodes.Ldloc, index);
                context.Generator.Emit(OpCodes.Box, typeof(long));
                context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("Add", new Type[] { typeof(string), typeof(object) }));

                context.m_loopIndexer.Remove(variableName);
            }
            
            context.Generator.Emit(OpCodes.Br, loopLabel);
            context.Generator.MarkLabel(exitLabel);
        }

        public static void EmitWhileTop(CompileContext context, ParseTreeNode expression, Action<CompileContext> blockCallback, bool isFileNode, string variableName)
        {
            var loopLabel = context.Generator.DefineLabel();
            var exitLabel = context.Generator.DefineLabel();

            if (isFileNode)
            {
                // Here skip-if returns to the condition, which also passes over the index update
                // below, so a cut-short pass does not advance the counter.
                context.m_currentSkipIf = loopLabel;
            }

            LocalBuilder index = null;
            if (variableName != null)
            {
                index = context.Generator.DeclareLocal(typeof(long));
                context.Generator.Emit(OpCodes.Ldc_I8, 0L);
                context.Generator.Emit(OpCodes.Stloc, index);
                context.m_loopIndexer.Add(variableName, index);
            }

            context.Generator.MarkLabel(loopLabel);
            expression.Emit(context);
            context.Generator.Emit(OpCodes.Unbox_Any, typeof(long));
            // A zero condition exits before the pass runs; any other value runs it.
            context.Generator.Emit(OpCodes.Brfalse, exitLabel);
            blockCallback.Invoke(context);

            if (variableName != null)
            {
                context.GenerateLoadSymbols();
                context.Generator.Emit(OpCodes.Ldstr, variableName);
                context.Generator.Emit(OpCodes.Ldloc, index);
                context.Generator.Emit(OpCodes.Ldc_I8, 1L);
                context.Generator.Emit(OpCodes.Add);
                context.Generator.Emit(OpCodes.Stloc, index);
                context.Generator.Emit(OpCodes.Ldloc, index);
                context.Generator.Emit(OpCodes.Box, typeof(long));
                context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("Add", new Type[] { typeof(string), typeof(object) }));

                context.m_loopIndexer.Remove(variableName);
            }
            context.Generator.Emit(OpCodes.Br, loopLabel);

            context.Generator.MarkLabel(exitLabel);
        }

        /// <summary>
        /// Tests after the block, so the block runs at least once; the counter advances only after
        /// passes whose condition was nonzero, so the final pass is not counted.
        /// </summary>
        private void EmitWhileBottom(CompileContext context, ParseTreeNode expression, Action<CompileContext> blockCallback, string variableName)
        {
            var loopLabel = context.Generator.DefineLabel();
            var exitLabel = context.Generator.DefineLabel();

            LocalBuilder index = null;
            if (variableName != null)
            {
                index = context.Generator.DeclareLocal(typeof(long));
                context.Generator.Emit(OpCodes.Ldc_I8, 0L);
                context.Generator.Emit(OpCodes.Stloc, index);
                context.m_loopIndexer.Add(variableName, index);
            }

            context.Generator.MarkLabel(loopLabel); 
            blockCallback.Invoke(context);
            expression.Emit(context);
            context.Generator.Emit(OpCodes.Unbox_Any, typeof(long));
            context.Generator.Emit(OpCodes.Brfalse, exitLabel);

            if (variableName != null)
            {
                context.GenerateLoadSymbols();
                context.Generator.Emit(OpCodes.Ldstr, variableName);
                context.Generator.Emit(OpCodes.Ldloc, index);
                context.Generator.Emit(OpCodes.Ldc_I8, 1L);
                context.Generator.Emit(OpCodes.Add);
                context.Generator.Emit(OpCodes.Stloc, index);
                context.Generator.Emit(OpCodes.Ldloc, index);
                context.Generator.Emit(OpCodes.Box, typeof(long));
                context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("Add", new Type[] { typeof(string), typeof(object) }));

                context.m_loopIndexer.Remove(variableName);
            }
            
            context.Generator.Emit(OpCodes.Br, loopLabel);

            context.Generator.MarkLabel(exitLabel);
        }
    

        /// <summary>
        /// Plain block emission: ordinary loops open no scope of their own, unlike file passes.
        /// </summary>
        private void EmitBlock(CompileContext context)
        {
            m_nodes[1].Emit(context);
        }

        public override void Emit(CompileContext context)
        {
            switch (m_loopMode)
            {
                case LoopMode.OnceExpression:
                    EmitOnceExpression(context, m_nodes[0], EmitBlock, false, VariableNode == null ? null : (VariableNode as ParseTreeNodeString).ToString());
                    break;

                case LoopMode.WhileTop:
                    EmitWhileTop(context, m_nodes[0], EmitBlock, false, VariableNode == null ? null : (VariableNode as ParseTreeNodeString).ToString());
                    break;

                case LoopMode.WhileBottom:
                    // No skip-if flag is passed here, so a skip-if inside a bottom-tested loop
                    // keeps whatever target was set before.
                    EmitWhileBottom(context, m_nodes[0], EmitBlock, VariableNode == null ? null : (VariableNode as ParseTreeNodeString).ToString());
                    break;
            }
        }
    }
}
