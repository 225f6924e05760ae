/*
 * Implements the runtime operators for Waffle scripts. Each method takes operand values that have
 * already been evaluated and chooses its behaviour from their runtime types: long is the only
 * numeric type, 0L and 1L serve as false and true, and strings, List<object> arrays and symbol
 * tables are the other kinds of value. Any pairing of types not handled falls through to a
 * RuntimeOperatorMismatchException that carries the operator text and both type names. RunFunction
 * sends a codec call to an assembly codec or to a script module, and builds a file scope for the
 * script case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WombatCommon.Codec;

namespace WombatCommon.Waffle
{
	public static class InternalOperations
	{
		/// <summary>
		/// Checks run in order, so a string key on a SymbolTable is looked up as a name before the
		/// "length" pseudo-member is considered. A long index into a list or string is narrowed to
		/// int, and out-of-range values are left to the indexer to reject. Indexing a string
		/// returns a one-character string rather than a char.
		/// </summary>
		public static object Dereference(object a, object b)
		{
			if (a is SymbolTable && b is string)
				return (a as SymbolTable).GetOrThrow((string)b);
			if (a is List<object> && b is long)
				return (a as List<object>)[(int)(long)b];
			if (a is string && b is long)
				return (a as string)[(int)(long)b].ToString();
			if (a is string && b is string && (string)b == "length")
				return (long)(a as string).Length;
			if (a is List<object> && b is string && (string)b == "length")
				return (long)(a as List<object>).Count;
			if (a is SymbolTable.Table)
				return (a as SymbolTable.Table).Find(b, false);
			throw new RuntimeOperatorMismatchException("[] or .", a.GetType().Name, b.GetType().Name);
		}

		public static void Log(object a)
		{
			Console.WriteLine(a.ToString());
		}

		/// <summary>
		/// Writing past the end of a list grows it with 0L padding. For a list of count 2 and index
		/// 4, the loop appends at positions 2, 3 and 4, and then slot 4 is overwritten with val.
		/// </summary>
		public static void DerefAssign(object a, object b, object val)
		{
			if (a is SymbolTable && b is string)
				(a as SymbolTable).SetLocal((string)b, val);
			else if (a is List<object> && b is long)
			{
				while ((long)b >= (a as List<object>).Count)
					(a as List<object>).Add(0L);
				(a as List<object>)[(int)(long)b] = val;
			}
			else if (a is SymbolTable.Table)
				(a as SymbolTable.Table).Add(b, val);
			else
				throw new RuntimeOperatorMismatchException("[]=", a.GetType().Name, b.GetType().Name);
		}

		public static ViewableObject BuildViewableObject(IDataSource dataSource, SymbolTable symbols)
		{
			return new ViewableObject()
			{
				SymbolTable = symbols.CloneAllNoRootUnflattenedNoFile(),
				DataSource = dataSource
			};
		}

		public static object Add(object a, object b)
		{
			// Only long + long adds numerically. A string on the left concatenates with the right
			// operand's ToString, so "n" + 5 gives "n5", but 5 + "n" throws.
			if (a is long && b is long)
				return (long)a + (long)b;
			if (a is string)
				return a.ToString() + b.ToString();
			throw new RuntimeOperatorMismatchException("+", a.GetType().Name, b.GetType().Name);
		}

		public static object Sub(object a, object b)
		{
			if (a is long && b is long)
				return (long)a - (long)b;
			throw new RuntimeOperatorMismatchException("-", a.GetType().Name, b.GetType().Name);
		}

		public static object Div(object a, object b)
		{
			// Uses C# long division, which truncates toward zero, so 7 / -2 is -3; a zero divisor
			// raises DivideByZeroException, and Mod behaves the same way.
			if (a is long && b is long)
				return (long)a / (long)b;
			throw new RuntimeOperatorMismatchException("/", a.GetType().Name, b.GetType().Name);
		}

		public static object Mod(object a, object b)
		{
			if (a is long && b is long)
				return (long)a % (long)b;
			throw new RuntimeOperatorMismatchException("%", a.GetType().Name, b.GetType().Name);
		}

		public static object Mul(object a, object b)
		{
			if (a is long && b is long)
				return (long)a * (long)b;
			throw new RuntimeOperatorMismatchException("*", a.GetType().Name, b.GetType().Name);
		}

		public static object LogicalAnd(object a, object b)
		{
			// Both operands arrive already evaluated, so nothing short-circuits here. Any nonzero
			// value counts as true and the result is normalised to 1L, so 5 and 3 gives 1.
			if (a is long && b is long)
				return ((long)a == 0 || (long)b == 0) ? 0L : 1L;
			throw new RuntimeOperatorMismatchException("and", a.GetType().Name, b.GetType().Name);
		}

		public static object Exists(object name, ViewableObject view)
		{
			if (name is string)
				return view.FindByName(name as string) == null ? 0L : 1L;
			throw new RuntimeInvalidTypeException("exists");
		}

		public static object LogicalOr(object a, object b)
		{
			if (a is long && b is long)
				return ((long)a == 0 && (long)b == 0) ? 0L : 1L;
			throw new RuntimeOperatorMismatchException("or", a.GetType().Name, b.GetType().Name);
		}

		public static object BitwiseAnd(object a, object b)
		{
			if (a is long && b is long)
				return (long)a & (long)b;
			throw new RuntimeOperatorMismatchException("&", a.GetType().Name, b.GetType().Name);
		}

		public static object BitwiseOr(object a, object b)
		{
			if (a is long && b is long)
				return (long)a | (long)b;
			throw new RuntimeOperatorMismatchException("|", a.GetType().Name, b.GetType().Name);
		}

		public static object BitwiseXor(object a, object b)
		{
			if (a is long && b is long)
				return (long)a ^ (long)b;
			throw new RuntimeOperatorMismatchException("^", a.GetType().Name, b.GetType().Name);
		}

		public static object Shl(object a, object b)
		{
			// The count is narrowed to int, and C# masks a long shift count to its low six bits,
			// so 1 << 65 gives 2.
			if (a is long && b is long)
				return (long)a << (int)(long)b;
			throw new RuntimeOperatorMismatchException("<<", a.GetType().Name, b.GetType().Name);
		}

		public static object Shr(object a, object b)
		{
			if (a is long && b is long)
				return (long)a >> (int)(long)b;
			throw new RuntimeOperatorMismatchException(">>", a.GetType().Name, b.GetType().Name);
		}

		public static object RunFunction(string WUID, ViewableObject viewableObject, IDataSource dataSource, DataStreamBase currentStream, SymbolTable table, List<ICodec.Result> resultsList)
		{
			// A WUID found in AssemblyCodecRegistry runs there and is never looked up in
			// WUIDRegistry.
			if (AssemblyCodecRegistry.Has(WUID))
				return AssemblyCodecRegistry.Invoke(WUID, currentStream, table, resultsList);
			else
			{
				WUIDContainer wuid = WUIDRegistry.Find(WUID);
				if (wuid == null)
					throw new RuntimeCannotFindVariableException("Codec " + WUID);

				// For a script codec, a fresh scope built on the caller's table gets a "file"
				// entry. That entry is a SymbolTable built from the current stream, holding the
				// data source's name under "name". The module runs against this scope rather than
				// the caller's table.
				SymbolTable fileScopeTable = new SymbolTable(table);
				SymbolTable fileObject = new SymbolTable(currentStream, fileScopeTable);
				fileObject.Add("name", dataSource.Name);
				fileScopeTable.Add("file", fileObject);
				return wuid.m_module.RunFunction(viewableObject, WUID, dataSource, currentStream, fileScopeTable);
			}
		}

		private static String WildCardToRegular(String value)
		{
			// Regex.Escape turns ? and * into \? and \*, which are then swapped for . and .*, and
			// the pattern is anchored at both ends; for example "a*.txt" becomes "^a.*\.txt$".
			return "^" + System.Text.RegularExpressions.Regex.Escape(value).
			Replace("\\?", ".").Replace("\\*", ".*") + "$";
		}

		public static object Like(object a, object b)
		{
			if (a is string && b is string)
				return System.Text.RegularExpressions.Regex.IsMatch((a as string).ToLower(), WildCardToRegular(((string)b).ToLower())) == true ? 1L : 0L;
			if (a is string && b is List<object>)
			{
				// With a list of patterns the result is 1L at the first match. Entries here are
				// not lowercased, so each match is case-sensitive. A non-string entry throws only
				// if it is reached before a match.
				List<object> list = b as List<object>;
				bool matchedAny = false;
				for (int x = 0; x < list.Count; x++)
				{
					if (!(list[x] is string))
					{
						throw new RuntimeOperatorMismatchException("like[]", a.GetType().Name, b.GetType().Name);
					}
					if (System.Text.RegularExpressions.Regex.IsMatch(a as string, WildCardToRegular((string)list[x])))
					{
						matchedAny = true;
						break;
					}
				}
				return matchedAny == true ? 1L : 0L;
			}
			throw new RuntimeOperatorMismatchException("like", a.GetType().Name, b.GetType().Name);
		}

		public static object Gt(object a, object b)
		{
			if (a is long && b is long)
				return (long)a > (long)b ? 1L : 0L;
			throw new RuntimeOperatorMismatchException(">", a.GetType().Name, b.GetType().Name);
		}

		public static object Gte(object a, object b)
		{
			if (a is long && b is long)
				return (long)a >= (long)b ? 1L : 0L;
			throw new RuntimeOperatorMismatchException(">=", a.GetType().Name, b.GetType().Name);
		}

		public static object Lt(object a, object b)
		{
			if (a is long && b is long)
				return (long)a < (long)b ? 1L : 0L;
			throw new RuntimeOperatorMismatchException("<", a.GetType().Name, b.GetType().Name);
		}

		public static object Lte(object a, object b)
		{
			if (a is long && b is long)
				return (long)a <= (long)b ? 1L : 0L;
			throw new RuntimeOperatorMismatchException("<=", a.GetType().Name, b.GetType().Name);
		}
	}
}
