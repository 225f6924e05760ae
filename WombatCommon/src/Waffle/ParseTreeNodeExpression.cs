using System;
using System.Collections.Generic;

namespace WombatCommon.Waffle
{
    /// <summary>
    /// Holds either a flat operand/operator/operand list or a single node. Split nests a flat list
    /// into three-node groups.
    /// </summary>
    class ParseTreeNodeExpression : ParseTreeNode
    {
        /// <summary>
        /// Verify the expression does not end in a unary operator that already holds its operand
        /// </summary>
        /// <returns></returns>
        public bool VerifyUnaryOperator()
        {
            // An empty expression passes this check.
            if (m_nodes.Count == 0) return true;

            var lastNode = m_nodes[m_nodes.Count - 1] as ParseTreeNodeUnaryOperator;

            if (lastNode != null && lastNode.m_nodes.Count != 0) return false;

            return true;
        }

        public bool IsConstant()
        {
            foreach (var node in m_nodes)
            {
                if ((node is ParseTreeNodeString || node is ParseTreeNodeNumber || node is ParseTreeNodeOperator))
                    continue;

                // A nested expression that is constant continues the loop. A non-constant one
                // falls through to the remaining checks and then returns false.
                if (node is ParseTreeNodeExpression)
                {
                    if ((node as ParseTreeNodeExpression).IsConstant()) continue;
                }

                if (node is ParseTreeNodeGetVariable) return false;

                if (node is ParseTreeNodeArray)
                {
                    if ((node as ParseTreeNodeArray).IsConstant()) continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses precedence rules to convert flat mathematical expressions into a nested tree
        /// </summary>
        /// <returns></returns>
        public void Split(ParseTree tree)
        {
            // This expects operands at even indices and binary operators at odd ones. For example,
            // in a+b*c, * has higher precedence, so b*c is grouped first, giving a+(b*c).
            while (m_nodes.Count > 3)
            {
                int bottomIterator = 1;
                string lowestOperator = (m_nodes[1] as ParseTreeNodeOperator).m_operator;

                //Find lowest iterator
                for (int i = 3; i < m_nodes.Count; i += 2)
                {
                    // Strict comparison keeps the leftmost operator on ties, so a-b-c groups as
                    // (a-b)-c. An unknown operator ranks -1 and is never picked over a known one.
                    if (HigherPriority((m_nodes[i] as ParseTreeNodeOperator).m_operator, lowestOperator))
                    {
                        bottomIterator = i;
                        lowestOperator = (m_nodes[i] as ParseTreeNodeOperator).m_operator;
                    }
                }

                //Slice out the bottom
                ParseTreeNodeExpression bottomNode = new ParseTreeNodeExpression();
                bottomNode.AddNode(m_nodes[bottomIterator - 1]);
                bottomNode.AddNode(m_nodes[bottomIterator + 0]);
                bottomNode.AddNode(m_nodes[bottomIterator + 1]);

                //Remove them from here
                m_nodes.RemoveAt(bottomIterator - 1);
                // Each removal shifts the list left, so removing the same index three times
                // deletes the whole triple.
                m_nodes.RemoveAt(bottomIterator - 1);
                m_nodes.RemoveAt(bottomIterator - 1);

                //Insert the new node
                m_nodes.Insert(bottomIterator - 1, bottomNode);

                //Recursively parse the new node
                if (bottomNode.m_nodes[0] is ParseTreeNodeExpression)
                    (bottomNode.m_nodes[0] as ParseTreeNodeExpression).Split(tree);

                if (bottomNode.m_nodes[2] is ParseTreeNodeExpression)
                    (bottomNode.m_nodes[2] as ParseTreeNodeExpression).Split(tree);
            }
        }

        /// <summary>
        /// Removes unary operators, by merging these into their target node
        /// </summary>
        public void CollapseDownUnaryOperators()
        {
            //Work our way through from the end
            for (int i = m_nodes.Count - 1; i > 0; i--)
            {
                if (m_nodes[i - 1] is ParseTreeNodeUnaryOperator)
                {
                    (m_nodes[i - 1] as ParseTreeNodeUnaryOperator).AddNodeViaCollapse(m_nodes[i + 0]);
                    m_nodes.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Lists operators, from lowest to highest priority (A/B, A+B)
        /// </summary>
        List<string[]> m_operatorPrecedenceList = new List<string[]>(new string[][]
        {
            new string[]{"|"},
            new string[]{"^"},
            new string[]{"&"},
            new string[]{"==", "!="},
            new string[]{"<", "<=", ">", ">="},
            new string[]{"<<", ">>"},
            new string[]{"+", "-"},
            new string[]{"*", "/", "%"},
        });

        /// <summary>
        /// Returns true if a has a higher priority than b
        /// </summary>
        bool HigherPriority(string a, string b)
        {
            int lastIndexA = OperatorPrecedence(a);
            int lastIndexB = OperatorPrecedence(b);

            return lastIndexA > lastIndexB;
        }

        /// <summary>
        /// Returns the precedence of an operator. High value = high priority. Returns -1 for an unknown value. 
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        int OperatorPrecedence(string op)
        {
            for (int i = 0; i < m_operatorPrecedenceList.Count; i++)
                if (Array.IndexOf(m_operatorPrecedenceList[i], op) != -1) return i;

            return -1;
        }

        /// <summary>
        /// Performs constant optimisation and converts several operator to native calls
        /// </summary>
        /// <returns></returns>
        public ParseTreeNodeExpression Optimise()
        {
            if (m_nodes.Count == 1)
            {
                if (m_nodes[0] is ParseTreeNodeExpression)
                {
                    return m_nodes[0] as ParseTreeNodeExpression;
                }
            }
            else
            {
                if (m_nodes[0] is ParseTreeNodeExpression)
                    m_nodes[0] = ((m_nodes[0] as ParseTreeNodeExpression).Optimise());
                if (m_nodes[2] is ParseTreeNodeExpression)
                    m_nodes[2] = ((m_nodes[2] as ParseTreeNodeExpression).Optimise());
            }

            return this;
        }

        public void MarkTypes()
        {
        }

        public void AddNode(ParseTreeNode node)
        {
            m_nodes.Add(node);
        }

        /// <summary>
        /// This succeeds only for a lone string literal and throws for anything that needs
        /// evaluation.
        /// </summary>
        public string CompileTimeResolveToString()
        {
            if (m_nodes.Count == 1 && m_nodes[0] is ParseTreeNodeString)
            {
                return (m_nodes[0] as ParseTreeNodeString).ToString();
            }
            else
                throw new FileFormatCannotDeduceNameException();
        }

        public override void Emit(CompileContext context)
        {
            m_nodes[0].Emit(context);

            // Both operands are pushed before the operator, which then consumes them as (left,
            // right).
            if (m_nodes.Count == 3)
            {
                m_nodes[2].Emit(context);
                m_nodes[1].Emit(context);
            }
        }
    }
}
