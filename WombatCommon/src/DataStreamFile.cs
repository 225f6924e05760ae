/*
 * Provides read-only access to a file through the shared stream base class. The file and its
 * BinaryReader are opened lazily on first need, and the file length is captured at that moment.
 */
using System;
using System.IO;

namespace WombatCommon
{
	public class DataStreamFile : Internal.DataStreamStream
	{
		private string m_filename;
		private long m_size;

		// DataStreamBase Members
		public override Boolean IsFixedSize { get { return true; } }
		public override Boolean IsVolatile { get { return false; } }
		public override Boolean IsStreaming { get { return false; } }
		public override Boolean IsPacketed { get { return false; } }
		public override Boolean CanRead { get { return true; } }
		public override Boolean CanWrite { get { return false; } }

		public DataStreamFile(string filename)
		{
			m_filename = filename;
		}

		/// <summary>
		/// Creates the stream and reader only when they are still null, so repeated calls reuse one
		/// file handle. m_size is set only when the file is opened, so it keeps the length at open
		/// time even if the file later changes.
		/// </summary>
		protected override void EnsureStreamOpen()
		{
			if (m_stream == null)
			{
				m_stream = File.OpenRead(m_filename);
				m_size = m_stream.Length;
			}
			if (m_reader == null)
			{
				m_reader = new BinaryReader(m_stream);
			}
		}

		public override long Size
		{
			get
			{
				// Asking for the size alone forces the file open and holds a handle.
				EnsureStreamOpen();
				return m_size;
			}
		}

		#region Writers
		public override void WriteUnsigned8(object obj)
		{
			throw new System.NotImplementedException();
		}

		public override void WriteUnsigned8(byte obj)
		{
			throw new System.NotImplementedException();
		}

		public override void WriteUnsigned16(object obj)
		{
			throw new System.NotImplementedException();
		}

		public override void WriteUnsigned16(ushort obj)
		{
			throw new System.NotImplementedException();
		}

		public override void WriteUnsigned32(object obj)
		{
			throw new System.NotImplementedException();
		}

		public override void WriteUnsigned32(uint obj)
		{
			throw new System.NotImplementedException();
		}

		public override void WriteBytes(byte[] bytes)
		{
			throw new System.NotImplementedException();
		}

		public override void WriteBytes(byte[] bytes, int offset, int length)
		{
			throw new System.NotImplementedException();
		}
		#endregion
	}
}
