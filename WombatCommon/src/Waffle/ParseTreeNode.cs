/*
 * Base class for parse tree nodes. Each node keeps an ordered child list and emits IL through a
 * shared CompileContext. By the convention of CompileContext's helpers, local 0 holds the current
 * SymbolTable and local 1 the current data stream. The two Convert methods walk the tree top-down
 * and replace certain nodes found beneath a ParseTreeNodeFile.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System;

namespace WombatCommon.Waffle
{
    abstract class ParseTreeNode
    {
        /// <summary>
        /// Children in positional order. Subclasses reserve fixed slots by adding nulls in their
        /// constructors and expose them through properties, so a null entry can mean an unset part.
        /// </summary>
        public List<ParseTreeNode> m_nodes = new List<ParseTreeNode>();

        protected ParseTreeNode()
        {

        }

        /// <summary>
        /// Converts the parse tree into an IL program
        /// </summary>
        public abstract void Emit(CompileContext context);

        /// <summary>
        /// Gets the child nodes
        /// </summary>
        public ReadOnlyCollection<ParseTreeNode> Nodes { get { return m_nodes.AsReadOnly(); } }

        /// <summary>
        /// Matches the exact runtime type, not subclasses. It checks this node, then every
        /// descendant depth-first, and skips null slots.
        /// </summary>
        public bool IsOrHas(Type type)
        {
            if (GetType() == type) return true;

            foreach (var node in m_nodes)
                if (node != null && node.IsOrHas(type))
                    return true;

            return false;
        }

        /// <summary>
        /// Counts only direct children whose runtime type equals the argument exactly; descendants
        /// are not searched.
        /// </summary>
        public int GetCountOf(Type type)
        {
            int count = 0;

            foreach (var node in m_nodes)
                if (node.GetType() == type)
                    ++count;

            return count;
        }

        public class CompileContext
        {
            public System.Reflection.Emit.LocalBuilder m_viewableObject;
            public System.Reflection.Emit.LocalBuilder m_unpackResult;
            public System.Reflection.Emit.LocalBuilder m_externalStack;
            public System.Reflection.Emit.Label m_startOfSignatureMismatch;
            public System.Reflection.Emit.LocalBuilder m_functionWriter;
            public System.Reflection.Emit.LocalBuilder m_fileDataSourceBottom;
            public System.Reflection.Emit.Label m_currentSkipIf;
            /// <summary>
            /// Maps names to loop counter locals. ParseTreeNodeGetVariable checks this map before
            /// the symbol table and boxes the local as a long.
            /// </summary>
            public Dictionary<string, System.Reflection.Emit.LocalBuilder> m_loopIndexer = new Dictionary<string, System.Reflection.Emit.LocalBuilder>();
            System.Reflection.Emit.ILGenerator m_generator;
            public ParseTree m_parseTree;
            /// <summary>
            /// ParseTreeNodeBlock clears this around a WUID block's children and then snapshots it,
            /// so each such block collects only its own entries.
            /// </summary>
            public HashSet<string> m_currentWUIDCodecs = new HashSet<string>();

            public CompileContext(System.Reflection.Emit.ILGenerator generator)
            {
                m_generator = generator;
            }

            public System.Reflection.Emit.ILGenerator Generator { get { return m_generator; } }

            /// <summary>
            /// Pops the top of the evaluation stack into a fresh local, so the caller must already
            /// have pushed a value of the given type.
            /// </summary>
            public System.Reflection.Emit.LocalBuilder DeclareAndStoreTop(Type type)
            {
                var variable = m_generator.DeclareLocal(type);
                m_generator.Emit(System.Reflection.Emit.OpCodes.Stloc, variable);

                return variable;
            }

            public void GenerateLoadSymbols()
            {
                m_generator.Emit(System.Reflection.Emit.OpCodes.Ldloc_0);
            }

            public void GenerateLoadDataStream()
            {
                m_generator.Emit(System.Reflection.Emit.OpCodes.Ldloc_1);
            }

            /// <summary>
            /// Leaves a scope by replacing local 0 with GetParent of the current table. It pairs
            /// with the AddOrReturnScopeDown store in ParseTreeNodeBlock.
            /// </summary>
            public void GenerateSymbolTableSetToParent()
            {
                GenerateLoadSymbols();
                m_generator.Emit(System.Reflection.Emit.OpCodes.Callvirt, typeof(SymbolTable).GetMethod("GetParent"));
                m_generator.Emit(System.Reflection.Emit.OpCodes.Stloc_0);
            }
        }

        public enum LoopMode { OnceExpression, WhileTop, WhileBottom }

        /// <summary>
        /// Once a ParseTreeNodeFile is reached, isInFile stays true for its whole subtree. Each
        /// ParseTreeNodeMarkWUID child there becomes a ParseTreeNodeFileIsWUID that holds only the
        /// mark's name node, so any override symbol is dropped.
        /// </summary>
        public void ConvertWUIDInFile(ParseTree tree, bool isInFile)
        {
            if (this is ParseTreeNodeFile) isInFile = true;

            if (isInFile)
            {
                for (int i = 0; i < m_nodes.Count; i++)
                {
                    if (m_nodes[i] is ParseTreeNodeMarkWUID)
                    {
                        var newNode = new ParseTreeNodeFileIsWUID();
                        newNode.m_nodes.Add((m_nodes[i] as ParseTreeNodeMarkWUID).m_nodes[0]);
                        m_nodes[i] = newNode;
                    }
                }
            }

            // Recursion runs after replacement, so it descends into the new nodes rather than the
            // discarded marks.
            foreach (var node in m_nodes)
                if (node != null) node.ConvertWUIDInFile(tree, isInFile);
        }

        public void ConvertRunFunctionInFile(ParseTree tree, bool isInFile)
        {
            if (this is ParseTreeNodeFile) isInFile = true;

            if (isInFile)
            {
                for (int i = 0; i < m_nodes.Count; i++)
                {
                    // Only a bare run, with neither size nor block, is deferred; the deferred node
                    // keeps just the name node.
                    if (m_nodes[i] is ParseTreeNodeRunFunction &&
                        (m_nodes[i] as ParseTreeNodeRunFunction).SizeNode == null &&
                        (m_nodes[i] as ParseTreeNodeRunFunction).BlockNode == null)
                    {
                        var nameNode = (m_nodes[i] as ParseTreeNodeRunFunction).NameNode;
                        var newNode = new ParseTreeNodeRunFunctionDeferred();
                        newNode.NameNode = nameNode;
                        m_nodes[i] = newNode;
                    }
                }
            }

            foreach (var node in m_nodes)
                if (node != null) node.ConvertRunFunctionInFile(tree, isInFile);
        }
    }
}
