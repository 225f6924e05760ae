/*
 * Binary operator node. ParseTreeNodeExpression.Emit pushes the left operand, then the right, then
 * calls this Emit. Each case therefore consumes two boxed operands and leaves one result. Most
 * operators call static InternalOperations helpers, while equality is compiled inline through
 * object.Equals.
 */
using System.Reflection.Emit;
namespace WombatCommon.Waffle
{
    class ParseTreeNodeOperator : ParseTreeNode
    {
        /// <summary>
        /// The operator's source text, which selects the emitted call.
        /// ParseTreeNodeExpression.Split also reads it for precedence.
        /// </summary>
        public string m_operator;
        public ResultType m_resultType = ResultType.Object;

        public ParseTreeNodeOperator(string value)
        {
            m_operator = value;
        }

        public override void Emit(CompileContext context)
        {
            switch (m_operator)
            {
                // The left operand becomes the first argument because it was pushed first; for
                // example, 7 - 2 calls Sub(7, 2).
                case "+": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Add", new System.Type[] { typeof(object), typeof(object) })); break;
                case "-": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Sub", new System.Type[] { typeof(object), typeof(object) })); break;
                case "*": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Mul", new System.Type[] { typeof(object), typeof(object) })); break;
                case "/": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Div", new System.Type[] { typeof(object), typeof(object) })); break;
                case "%": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Mod", new System.Type[] { typeof(object), typeof(object) })); break;

                case "<": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Lt", new System.Type[] { typeof(object), typeof(object) })); break;
                case "<=": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Lte", new System.Type[] { typeof(object), typeof(object) })); break;
                case ">": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Gt", new System.Type[] { typeof(object), typeof(object) })); break;
                case ">=": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Gte", new System.Type[] { typeof(object), typeof(object) })); break;

                case "==":
                    // Virtual Equals is called on the left operand with the right as its argument.
                    // The bool result (0 or 1) is widened and boxed, so 3 == 3 yields boxed 1L.
                    context.Generator.Emit(OpCodes.Callvirt, typeof(object).GetMethod("Equals", new System.Type[] { typeof(object) }));
                    context.Generator.Emit(OpCodes.Conv_I8);
                    context.Generator.Emit(OpCodes.Box, typeof(long));
                    break;

                case "!=":
                    context.Generator.Emit(OpCodes.Callvirt, typeof(object).GetMethod("Equals", new System.Type[] { typeof(object) }));
                    // Comparing the Equals result with 0 inverts it: for 3 != 3, Equals gives 1,
                    // ceq with 0 gives 0, and the result is boxed 0L.
                    context.Generator.Emit(OpCodes.Ldc_I4_0);
                    context.Generator.Emit(OpCodes.Ceq);
                    context.Generator.Emit(OpCodes.Conv_I8);
                    context.Generator.Emit(OpCodes.Box, typeof(long));
                    break;

                // "and", "or" and "like" appear in no level of the precedence list in
                // ParseTreeNodeExpression, so OperatorPrecedence gives them -1.
                case "and": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("LogicalAnd", new System.Type[] { typeof(object), typeof(object) })); break;
                case "or": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("LogicalOr", new System.Type[] { typeof(object), typeof(object) })); break;

                case "like": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Like", new System.Type[] { typeof(object), typeof(object) })); break;

                case "&": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("BitwiseAnd", new System.Type[] { typeof(object), typeof(object) })); break;
                case "|": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("BitwiseOr", new System.Type[] { typeof(object), typeof(object) })); break;
                case "^": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("BitwiseXor", new System.Type[] { typeof(object), typeof(object) })); break;

                case "<<": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Shl", new System.Type[] { typeof(object), typeof(object) })); break;
                case ">>": context.Generator.Emit(OpCodes.Call, typeof(InternalOperations).GetMethod("Shr", new System.Type[] { typeof(object), typeof(object) })); break;

                // Reached at emit time for any operator string not matched above.
                default: throw new System.Exception("Internal error: unknown operator");
            }
        }

        public enum ResultType { String, Number, Object, Bool };
    }
}
