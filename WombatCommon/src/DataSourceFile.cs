/*
 * Represents a file on disk as a data source with no parent. Name is the file-name part and can be
 * renamed, while the full path opens a new DataStreamFile on each request.
 */
using System.IO;

namespace WombatCommon
{
	public class DataSourceFile : IDataSource
	{
		private string m_shortName;
		private string m_fullName;

		public DataSourceFile(string filename)
		{
			m_shortName = Path.GetFileName(filename);
			m_fullName = filename;
		}

		public override long Size
		{
			get
			{
				// Re-read from the file system on each access, so the value follows changes to the
				// file.
				FileInfo finfo = new FileInfo(m_fullName);
				return finfo.Length;
			}
		}

		public string Fullname
		{
			get
			{
				return m_fullName;
			}
		}

		public override string Name
		{
			get
			{
				return m_shortName;
			}
			set
			{
				m_shortName = value;
			}
		}

		public override DataStreamBase DataStream
		{
			get
			{
				return new DataStreamFile(m_fullName);
			}
		}
	}
}
