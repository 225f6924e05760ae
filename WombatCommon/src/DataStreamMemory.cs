/*
 * Keeps stream data in a MemoryStream that can be read and written. The reader and writer are
 * created lazily over the same stream, so they share one position. The constructors start from an
 * empty growable buffer, an empty buffer with reserved capacity, or a wrapper over an existing
 * array. Size always returns the stream's current length.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WombatCommon
{
	public class DataStreamMemory : Internal.DataStreamStream
	{
		private int m_size;
		private System.IO.BinaryWriter m_writer;

		#region DataStreamBase
		public override Boolean IsFixedSize { get { return true; } }
		public override Boolean IsVolatile { get { return false; } }
		public override Boolean IsStreaming { get { return false; } }
		public override Boolean IsPacketed { get { return false; } }
		public override Boolean CanRead { get { return true; } }
		public override Boolean CanWrite { get { return true; } }
		#endregion

		public DataStreamMemory()
		{
			m_stream = new System.IO.MemoryStream();
		}

		/// <summary>
		/// The int sets capacity only; the stream length starts at zero and grows with writes.
		/// </summary>
		public DataStreamMemory(int size)
		{
			m_stream = new System.IO.MemoryStream(size);
			m_size = size;
		}

		public DataStreamMemory(byte[] data)
		{
			// A MemoryStream over an existing array cannot grow, so writing past data.Length
			// throws NotSupportedException.
			m_stream = new System.IO.MemoryStream(data);
			m_size = data.Length;
		}

		public override long Size
		{
			get
			{
				EnsureStreamOpen();
				// Returns Length rather than m_size, because m_size can be a capacity that has not
				// been written yet.
				return m_stream.Length;
			}
		}

		public override System.IO.BinaryReader GetReader()
		{
			EnsureStreamOpen();
			return m_reader;
		}

		protected  override void EnsureStreamOpen()
		{
			if (m_stream == null)
			{
				// m_size is reused here so a recreated stream keeps the requested capacity.
				m_stream = new System.IO.MemoryStream(m_size);
			}
			if (m_reader == null)
			{
				m_reader = new System.IO.BinaryReader(m_stream);
			}
		}

		public void EnsureWriterReady()
		{
			if (m_writer == null)
			{
				m_writer = new BinaryWriter(m_stream);
			}
		}

		public override void WriteUnsigned8(byte obj)
		{
			EnsureWriterReady();
			m_writer.Write(obj);
		}

		public override void WriteUnsigned8(object obj)
		{
			EnsureWriterReady();
			// A List<object> writes one byte per element. Each element, like a single value, must
			// be a boxed long, or unboxing throws InvalidCastException. In an unchecked context
			// the byte cast keeps only the low 8 bits, so 300 is written as 44.
			if (obj is List<object>)
			{
				List<object> arr = obj as List<object>;
				foreach (object item in arr)
					m_writer.Write((byte)(long)item);
			}
			else
			{
				m_writer.Write((byte)(long)obj);
			}
		}

		public override void WriteUnsigned16(ushort obj)
		{
			EnsureWriterReady();
			m_writer.Write(obj);
		}

		public override void WriteUnsigned16(object obj)
		{
			EnsureWriterReady();
			// Like the other object overloads, this expects a boxed long and keeps only the low
			// bits, here 16.
			m_writer.Write((ushort)(long)obj);
		}

		public override void WriteUnsigned32(uint obj)
		{
			EnsureWriterReady();
			m_writer.Write(obj);
		}

		public override void WriteUnsigned32(object obj)
		{
			EnsureWriterReady();
			m_writer.Write((uint)(long)obj);
		}

		public override void WriteBytes(byte[] bytes)
		{
			EnsureWriterReady();
			m_writer.Write(bytes);
		}

		public override void WriteBytes(byte[] bytes, int offset, int length)
		{
			EnsureWriterReady();
			m_writer.Write(bytes, offset, length);
		}

	}
}
