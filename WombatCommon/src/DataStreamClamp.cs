using System;
using System.IO;
using WombatCommon.Exceptions;

namespace WombatCommon
{
	/// <summary>
	/// A window over another stream; Begin-relative seeks and Position are shifted by m_offset,
	/// while reads and writes go straight to the wrapped stream.
	/// </summary>
	public class DataStreamClamp : DataStreamBase
	{
		DataStreamBase m_clampee;
		int m_offset;
		int m_size;

		public DataStreamClamp(DataStreamBase clampee, object offset, object size)
		{
			// Packeted streams cannot be windowed, so construction fails instead.
			if (clampee.IsPacketed)
				throw new UnclampableDataStreamException();

			m_clampee = clampee;
			m_offset = (int)(long)offset;
			m_size = (int)(long)size;

			// Opens positioned at the start of the window.
			m_clampee.Seek(m_offset, SeekOrigin.Begin);
		}

		public override System.IO.BinaryReader GetReader()
		{
			return m_clampee.GetReader();
		}

		/// <summary>
		/// So a file doesn't need to go to disk to be saved
		/// </summary>
		/// <param name="name"></param>
		public override void SaveToFile(string name)
		{
			// Saves Size bytes from the start of the window, then restores the position.
			long start = m_clampee.Position;
			m_clampee.Seek(m_offset, SeekOrigin.Begin);
			byte[] content = m_clampee.ReadBytes((int)Size);
			System.IO.File.WriteAllBytes(name, content);
			m_clampee.Seek(start, SeekOrigin.Begin);
		}

		public DataStreamClamp(DataStreamBase clampee, object offset)
		{
			if (clampee.IsPacketed)
				throw new UnclampableDataStreamException();

			m_clampee = clampee;
			// The window starts offset bytes after the wrapped stream's current position and runs
			// to its end.
			m_offset = (int)m_clampee.Position + (int)(long)offset;
			m_clampee.Seek((long)offset, SeekOrigin.Current);
			m_size = (int)clampee.Size - (int)clampee.Position;
		}

		public void Clamp(object size)
		{
			m_size = (int)(long)size;
		}

		#region Generic DataStream Members
		public override bool IsFixedSize { get { return true; } }
		public override bool IsVolatile { get { return m_clampee.IsVolatile; } }
		public override bool IsStreaming { get { return m_clampee.IsStreaming; } }
		public override bool IsPacketed { get { return false; } }
		public override bool CanRead { get { return m_clampee.CanRead; } }
		public override bool CanWrite { get { return m_clampee.CanWrite; } }
		#endregion

		#region Readers
		public override byte ReadByte()
		{
			return m_clampee.ReadByte();
		}

		public override byte[] ReadBytes(int count)
		{
			return m_clampee.ReadBytes(count);
		}

		public override long ReadUnsigned16()
		{
			return m_clampee.ReadUnsigned16();
		}

		public override long ReadUnsigned32()
		{
			return m_clampee.ReadUnsigned32();
		}

		public override long ReadSigned8()
		{
			return m_clampee.ReadSigned8();
		}

		public override long ReadSigned16()
		{
			return m_clampee.ReadSigned16();
		}

		public override long ReadSigned32()
		{
		    return m_clampee.ReadSigned32();
		}
		#endregion

		#region Navigators

		public override void Seek(long offset, System.IO.SeekOrigin origin)
		{
            if (origin == SeekOrigin.Begin)
            {
                m_clampee.Seek(offset + m_offset, origin);
            }
            else if (origin == SeekOrigin.Current)
            {
                // Current-relative seeks need no translation because the wrapped stream's cursor
                // is shared.
                m_clampee.Seek(offset, origin);
            }
            else if (origin == SeekOrigin.End)
            {
                m_clampee.Seek(m_offset + m_size + offset, SeekOrigin.Begin);
            }
            else
                throw new NotImplementedException();
		}

		#endregion

		#region Writers
		public override void WriteUnsigned8(object obj)
		{
			m_clampee.WriteUnsigned8(obj);
		}

		public override void WriteUnsigned8(byte obj)
		{
			m_clampee.WriteUnsigned8(obj);
		}

		public override void WriteUnsigned16(object obj)
		{
			m_clampee.WriteUnsigned16(obj);
		}

		public override void WriteUnsigned16(ushort obj)
		{
			m_clampee.WriteUnsigned16(obj);
		}

		public override void WriteUnsigned32(object obj)
		{
			m_clampee.WriteUnsigned32(obj);
		}

		public override void WriteUnsigned32(uint obj)
		{
			m_clampee.WriteUnsigned32(obj);
		}

		public override void WriteBytes(byte[] bytes)
		{
			m_clampee.WriteBytes(bytes);
		}

		public override void WriteBytes(byte[] bytes, int offset, int length)
		{
			m_clampee.WriteBytes(bytes, offset, length);
		}
		#endregion

		public override long Position
		{
			// The position is measured from the start of the window, so it is negative if the
			// wrapped stream sits before m_offset.
			get { return m_clampee.Position - m_offset; }
		}

		public override long Size
		{
			get { return m_size; }
		}

        public override DataStreamBase GetParent()
		{
			return m_clampee;
		}
	}
}
