/*
 * Exposes a fixed-length window of a parent source. Each DataStream request wraps a fresh parent
 * stream in a DataStreamClamp bounded by the stored offset and size. Size reports the window
 * length, not the parent's length.
 */
namespace WombatCommon
{
    internal class DataSourceClamp : IDataSource
    {
        private string m_name;
        private int m_offset;
        private int m_size;

        public DataSourceClamp(IDataSource parent, int offset, int size, string name)
        {
            m_parent = parent;
            // The name is lower-cased only here; the Name setter stores its value unchanged.
            m_name = name.ToLower();
            m_offset = offset;
            m_size = size;
        }

        public override string Name
        {
            get
            {
                return m_name;
            }

            set
            {
                m_name = value;
            }
        }

        public override long Size
        {
            get
            {
                return m_size;
            }
        }

        public override DataStreamBase DataStream
        {
            get
            {
                return new DataStreamClamp(m_parent.DataStream, (long)m_offset, (long)m_size);
            }
        }
    }
}
