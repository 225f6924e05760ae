/*
 * Compiles a file statement, which parses one or more passes of its block. Each pass runs in a
 * child scope with an empty name under the scope that was current on entry. In Unpack mode each
 * kept pass becomes a viewable object appended to the unpack result. The entry scope is saved in a
 * local before looping and written back to local 0 at the end, so the statement leaves the current
 * scope as it found it. Counted and top-tested loops reuse the shared emitters in
 * ParseTreeNodeLoop with EmitBlock as the pass; the bottom-tested form has its own emitter because
 * its condition decides whether a pass is kept.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using WombatCommon.Codec;

namespace WombatCommon.Waffle
{
    internal class ParseTreeNodeFile : ParseTreeNode
    {
        /// <summary>
        /// Set at construction and replaceable through AdjustLoopMode until Emit runs; a value not
        /// handled by the switch in Emit emits no loop at all.
        /// </summary>
        private LoopMode m_loopMode;
        /// <summary>
        /// Local holding the symbol table current when the statement began; each pass opens its
        /// scope under this one rather than under the previous pass's scope.
        /// </summary>
        private LocalBuilder m_scope;

        public ParseTreeNodeFile(LoopMode loopMode)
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

        /// <summary>
        /// Only affects code emitted afterwards, so it must be called before Emit.
        /// </summary>
        public void AdjustLoopMode(LoopMode loopMode)
        {
            m_loopMode = loopMode;
        }

        /// <summary>
        /// Opens an unnamed child of the file statement's scope and makes it current in local 0
        /// before the block body runs, so the body's fields land in that scope. Starting from the
        /// statement's scope and no bottom data source, a pass that skip-if cut short leaves
        /// nothing to the next.
        /// </summary>
        private void EmitPassBody(CompileContext context)
        {
            context.Generator.Emit(OpCodes.Ldnull);
            context.Generator.Emit(OpCodes.Stloc, context.m_fileDataSourceBottom);
            context.Generator.Emit(OpCodes.Ldloc, m_scope);
            context.Generator.Emit(OpCodes.Ldstr, "");
            context.Generator.Emit(OpCodes.Callvirt, typeof(SymbolTable).GetMethod("AddOrReturnScopeDown", new Type[] { typeof(string) }));
            context.Generator.Emit(OpCodes.Stloc_0);

            m_nodes[1].Emit(context);
        }

        /// <summary>
        /// Argument 3 is the run mode; only in Unpack mode is a viewable object built from the
        /// bottom data source and the current scope and added to the unpack result.
        /// </summary>
        private void EmitAddViewable(CompileContext context)
        {
            var skipIfInterpret = context.Generator.DefineLabel();
            context.Generator.Emit(OpCodes.Ldarg_3);
            context.Generator.Emit(OpCodes.Ldc_I4, (int)Module.RunMode.Unpack);
            context.Generator.Emit(OpCodes.Bne_Un, skipIfInterpret);
            context.Generator.Emit(OpCodes.Ldloc, context.m_unpackResult);
            context.Generator.Emit(OpCodes.Ldloc, context.m_fileDataSourceBottom);
            context.GenerateLoadSymbols();
            context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("BuildViewableObject", new Type[] { typeof(IDataSource), typeof(SymbolTable) }));
            context.Generator.Emit(OpCodes.Callvirt, typeof(List<ViewableObject>).GetMethod("Add", new Type[] { typeof(ViewableObject) }));
            context.Generator.MarkLabel(skipIfInterpret);
        }

        private void EmitBlock(CompileContext context)
        {
            EmitPassBody(context);
            EmitAddViewable(context);
            // Order matters: the viewable object is built while the pass scope is still current,
            // and only then does the current table step back to the parent and the bottom source
            // get cleared for the next pass.
            context.GenerateSymbolTableSetToParent();
            context.Generator.Emit(OpCodes.Ldnull);
            context.Generator.Emit(OpCodes.Stloc, context.m_fileDataSourceBottom);
        }

        private void EmitWhileBottom(CompileContext context)
        {
            var skipLoopEnd = context.Generator.DefineLabel();
            var skipWhile = context.Generator.DefineLabel();
            var skipIf = context.Generator.DefineLabel();
            var skipIfB = context.Generator.DefineLabel();

            var condition = context.Generator.DeclareLocal(typeof(long));

            // Skip-if inside the pass body jumps to the condition check, so a cut-short pass still
            // evaluates the condition and is kept or dropped like any other.
            context.m_currentSkipIf = skipIf;
            context.Generator.MarkLabel(skipWhile);
            EmitPassBody(context);
            context.Generator.MarkLabel(skipIf);
            m_nodes[0].Emit(context);
            context.Generator.Emit(OpCodes.Unbox_Any, typeof(long));
            context.Generator.Emit(OpCodes.Stloc, condition);
            context.Generator.Emit(OpCodes.Ldloc, condition);
            // A pass is kept only when the condition after it is nonzero. For example, if the
            // condition is true, true, then false, three passes run and two viewable objects are
            // added; the third pass is parsed but discarded.
            context.Generator.Emit(OpCodes.Brfalse, skipIfB);
            EmitAddViewable(context);
            context.Generator.MarkLabel(skipIfB);
            
            // Set datasource to parent
            context.GenerateSymbolTableSetToParent();
            context.Generator.Emit(OpCodes.Ldnull);
            context.Generator.Emit(OpCodes.Stloc, context.m_fileDataSourceBottom);

            // The stored condition is reloaded because the branch above consumed the first copy;
            // emitting the expression again would evaluate it a second time.
            context.Generator.Emit(OpCodes.Ldloc, condition);
            context.Generator.Emit(OpCodes.Brfalse, skipLoopEnd); // End loop if expression is false
            context.Generator.Emit(OpCodes.Br, skipWhile);
            context.Generator.MarkLabel(skipLoopEnd);
        }

        public override void Emit(CompileContext context)
        {
            context.GenerateLoadSymbols();
            // Captures the current symbol table before any pass changes local 0.
            m_scope = context.DeclareAndStoreTop(typeof(SymbolTable));

            switch (m_loopMode)
            {
                case LoopMode.OnceExpression:
                    // Passing true lets the shared emitter set the skip-if target for file
                    // statements; the variable node, when present, names the pass counter.
                    ParseTreeNodeLoop.EmitOnceExpression(context, m_nodes[0], EmitBlock, true, VariableNode == null ? null : (VariableNode as ParseTreeNodeString).ToString());
                    break;

                case LoopMode.WhileTop:
                    ParseTreeNodeLoop.EmitWhileTop(context, m_nodes[0], EmitBlock, true, VariableNode == null ? null : (VariableNode as ParseTreeNodeString).ToString());
                    break;

                case LoopMode.WhileBottom:
                    EmitWhileBottom(context);
                    break;
            }

            // Puts the entry scope back into local 0 so statements after this one see the scope
            // they started with, not the last pass's.
            context.Generator.Emit(OpCodes.Ldloc, m_scope);
            context.Generator.Emit(OpCodes.Stloc_0);
        }
    }
}
