/*
 * Base for data sources linked in a chain through m_parent. The reparent methods recurse up the
 * chain to replace one link.
 */
namespace WombatCommon
{
    public abstract class IDataSource
    {
        protected IDataSource m_parent;

        public abstract string Name { get; set; }
        public abstract DataStreamBase DataStream { get; }
        public abstract long Size { get; }

		/// <summary>
		/// Replaces the parent of the nearest source whose parent is a DataSourceFile; if no such
		/// parent exists, the walk reaches a null parent and throws.
		/// </summary>
		public void ReparentFile(IDataSource parent)
		{
			if (m_parent is DataSourceFile)
			{
				m_parent = parent;
			}
			else
			{
				m_parent.ReparentFile(parent);
			}
		}

		public IDataSource Parent
		{
			get { return m_parent; }
			set { m_parent = value; }
		}

		/// <summary>
		/// Attaches parent to the first source up the chain that has no parent.
		/// </summary>
		public void ReparentTop(IDataSource parent)
		{
			if (m_parent == null)
			{
				m_parent = parent;
			}
			else
			{
				m_parent.ReparentTop(parent);
			}
		}
	}
}
