/*
 * Produces data by running a named function over the parent's stream. Each DataStream access calls
 * the function with this source, the parent stream and the symbol table, then casts the result to
 * a stream.
 */
using System;

namespace WombatCommon
{
	public class DataSourceRunFunction : IDataSource
	{
		private SymbolTable m_symbols;
		private string m_functionName;

		public DataSourceRunFunction(IDataSource parent, object functionName, SymbolTable table)
		{
			m_parent = parent;
			// The cast throws InvalidCastException if a non-string name is passed.
			m_functionName = (string)functionName;
			m_symbols = table;
		}

		public override string Name
		{
			get
			{
				// Name is delegated to the parent in both directions, so renaming this source
				// renames the parent.
				return m_parent.Name;
			}
			set
			{
				m_parent.Name = value;
			}
		}

		public override long Size
		{
			get
			{
				throw new NotImplementedException();
			}
		}

		public override DataStreamBase DataStream
		{
			get
			{
				return (DataStreamBase)Waffle.InternalOperations.RunFunction(m_functionName, null, this, m_parent.DataStream, m_symbols, null);
			}
		}
	}
}
