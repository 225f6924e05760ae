using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using WombatCommon.Exceptions;
using WombatCommon.Waffle;

namespace WombatCommon
{
	public abstract class DataStreamBase
	{
		/// <summary>
		/// BitMasks[n] keeps the low n bits, so n ranges from 0 to 8.
		/// </summary>
		readonly byte[] BitMasks = new byte[] { 0, 0x1, 0x3, 0x7, 0xF, 0x1F, 0x3F, 0x7F, 0xFF };

		protected Stack<long> m_seekStack = new Stack<long>();

		public enum OOBHandling : int {
			Fail,
			ReturnValue
		}
		protected OOBHandling m_OOBHandling;
		protected byte m_OOBValue;

		#region Generic DataStream Member
		public abstract Boolean IsFixedSize { get; }
		public abstract Boolean IsVolatile { get; }
		public abstract Boolean IsStreaming { get; }
		public abstract Boolean IsPacketed { get; }
		public abstract Boolean CanRead { get; }
		public abstract Boolean CanWrite { get; }
		public abstract void SaveToFile(string name);

		public void SetOOBFail()
		{
			m_OOBHandling = OOBHandling.Fail;
		}

		public void SetOOBAllow()
		{
			m_OOBHandling = OOBHandling.ReturnValue;
		}

		/// <summary>
		/// Setting a value also switches to ReturnValue, so OOBValue stops throwing.
		/// </summary>
		public void SetOOBValue(byte value)
		{
			m_OOBHandling = OOBHandling.ReturnValue;
			m_OOBValue = value;
		}

		public byte OOBValue
		{
			get
			{
				if (m_OOBHandling == OOBHandling.Fail)
					throw new RuntimeOutOfDataException();
				return m_OOBValue;
			}
		}
		#endregion

		#region Readers
		public abstract byte ReadByte();
		public abstract byte[] ReadBytes(int amount);

		public long ReadUnsigned8()
		{
			return ReadByte();
		}

		public abstract long ReadUnsigned16();
		/// <summary>
		/// Little-endian: the first byte is the least significant, e.g. 01 02 03 gives 0x030201.
		/// </summary>
		public ulong ReadUnsigned24()
		{
			ulong value = 0;
			for (int i = 0; i < 3; i++)
				value += (ulong)(ReadByte() << (i * 8));
			return value;
		}

		public ulong ReadUnsigned24BE()
		{
			ulong value = 0;
			for (int i = 0; i < 3; i++)
				value += (ulong)(ReadByte() << ((2 - i) * 8));
			return value;
		}

		public ulong ReadUnsigned32BE()
		{
			ulong value = 0;
			for (int i = 0; i < 4; i++)
				value += (ulong)ReadByte() << ((3 - i) * 8);
			return value;
		}

		public long ReadUnsigned16BE()
		{
			long value = ReadUnsigned16();
			// Swaps the two bytes of the little-endian read, e.g. 0x3412 becomes 0x1234.
			return ((value << 8) & 0xff00) | (value >> 8);
		}

		public long ReadSigned16BE()
		{
			byte[] bytes = ReadBytes(2);
			byte b = bytes[0];
			bytes[0] = bytes[1];
			bytes[1] = b;
			// Bytes are swapped in place so BitConverter's little-endian decode yields the
			// big-endian value, sign included.
			return BitConverter.ToInt16(bytes, 0);
		}

		public abstract long ReadUnsigned32();
		public abstract long ReadSigned8();
		public abstract long ReadSigned16();
		public abstract long ReadSigned32();
		public abstract System.IO.BinaryReader GetReader();
		public string ReadString()
		{
			// NULL terminated string
			byte c = ReadByte();
			StringBuilder sb = new StringBuilder();
			// Stops at a zero byte, at 256 characters, or at end of stream; each byte maps to one
			// char, with no encoding applied.
			while (c != 0 && sb.Length < 256 && Position < Size)
			{
				if (c != 0)
					sb.Append((char)c);
				c = ReadByte();
			}
			// The last byte of a stream that ends without a terminator.
			if (c != 0 && sb.Length < 256)
				sb.Append((char)c);

			return sb.ToString();
		}

		#region Bitstream Oriented Reading
		/// <summary>
		/// Returns the number of bits available in the 16-bit backing store
		/// </summary>
		public int BitstreamBitsAvailable { get { return bitsAvailable; } }
		private ulong cachedWord;
		private int bitsAvailable;
		private uint cachedByte;
		/// <summary>
		/// Bits come out least significant first from a 16-bit word; forwardCache loads the next
		/// word as soon as the current one runs out.
		/// </summary>
		public sbyte ReadBit16L(bool forwardCache)
		{
			if(bitsAvailable == 0)
			{
				cachedWord = (ulong)ReadUnsigned16();
				bitsAvailable = 16;
			}

			bitsAvailable -= 1;
			int ret = (int)(cachedWord & 1);
			cachedWord >>= 1;
			if(forwardCache && bitsAvailable == 0)
			{
				cachedWord = (ulong)ReadUnsigned16();
				bitsAvailable = 16;
			}
			return (sbyte)ret;
		}

		/// <summary>
		/// The 8-bit readers share bitsAvailable with ReadBit16L, so mixing 8-bit and 16-bit bit
		/// reads desynchronises the cache.
		/// </summary>
		public uint ReadBits8L(int count)
		{
			int i = 0;
			uint ret = 0;
			while(i < count)
			{
				if(bitsAvailable == 0)
				{
					cachedByte = (uint)ReadByte();
					bitsAvailable = 8;
				}

				bitsAvailable -= 1;
				// The first bit read lands in bit 0 of the result; e.g. reading 3 bits from 0b110
				// gives 0b110.
				ret |= (cachedByte & 1) << (i++);
				cachedByte >>= 1;
			}
			return ret;
		}

		public uint ReadBits8M(int count)
		{
			int i = 0;
			uint ret = 0;
			while (i < count)
			{
				if (bitsAvailable == 0)
				{
					cachedByte = (uint)ReadByte();
					bitsAvailable = 8;
				}

				bitsAvailable -= 1;
				// The byte is consumed from its low bit, but each bit is shifted into the result
				// from the top, so the order is reversed compared with ReadBits8L.
				ret <<= 1;
				ret |= cachedByte & 1;
				i++;
				cachedByte >>= 1;
			}
			return ret;
		}

		public uint ReadBits8H(int count)
		{
			int i = 0;
			uint ret = 0;
			while (i < count)
			{
				if (bitsAvailable == 0)
				{
					cachedByte = (uint)ReadByte();
					bitsAvailable = 8;
				}

				bitsAvailable -= 1;
				ret <<= 1;
				// Takes bits from the high end of the byte, most significant first.
				ret |= (cachedByte >> 7) & 1;
				i++;
				cachedByte <<= 1;
			}
			return ret;
		}

		public uint ReadBits8LToH(int count)
		{
			int i = 0;
			uint ret = 0;
			while (i < count)
			{
				ret <<= 1;
				if (bitsAvailable == 0)
				{
					cachedByte = (uint)ReadByte();
					bitsAvailable = 8;
				}

				bitsAvailable -= 1;
				ret |= (cachedByte & 0x80) >> 7;
				i++;
				cachedByte <<= 1;
			}
			return ret;
		}

		/// <summary>
		/// Walks the tree one bit at a time, with 0 going to bit0 and 1 to bit1; a missing child
		/// returns the current node's entry after consuming that bit.
		/// </summary>
		public uint ReadHuffmanEntry8L(HuffmanTable table)
		{
			HuffmanTable.HuffmanEntry active = table._root;
			while (active.bit0 != null || active.bit1 != null)
			{
				uint bit = ReadBits8L(1);
				if (bit == 0)
				{
					if (active.bit0 == null)
						return active.entry;

					active = active.bit0;
				}
				else
				{
					if(active.bit1 == null)
						return active.entry;

					active = active.bit1;
				}
			}

			return active.entry;
		}
		#endregion Bitstream Oriented Reading

		public string ReadFixedString(object length)
		{
			var bytes = ReadBytes((int)(long)length);
			// The text is cut at the first zero byte; the full length is still consumed from the
			// stream.
			int firstNull = Array.IndexOf(bytes, (byte)0);
			if (firstNull != -1)
			{
				bytes = bytes.Take(firstNull).ToArray();
			}
			
			return System.Text.Encoding.UTF8.GetString(bytes);
		}

		/// <summary>
		/// Some formats fixed-length strings by allocating space but using as little as possible
		/// </summary>
		/// <param name="strideObject"></param>
		/// <returns></returns>
		public string ReadDirtyString(object strideObject)
		{
			// A length byte precedes a fixed stride of bytes; all stride bytes are consumed even
			// if length is shorter.
			int stride = (int)(long)strideObject;
			int length = ReadByte();
			string str = System.Text.Encoding.ASCII.GetString(ReadBytes(stride));
			if (length < stride)
				str = str.Substring(0, length);

			return str;
		}

		public object ReadSimpleArray(string name, object amount)
		{
			int count = (int)(long)amount;
			List<object> array = new System.Collections.Generic.List<object>();
			// The capacity is bounded by the bytes remaining, so a corrupt count cannot force a
			// huge allocation up front.
			array.Capacity = (int)Math.Min((long)count, Math.Max(0L, BytesRemaining));
			for (int i = 0; i < count; i++)
			{
				switch (name)
				{
					case "unsigned8":
						array.Add(ReadUnsigned8());
						break;
					case "unsigned16":
						array.Add(ReadUnsigned16());
						break;
					case "unsigned16be":
						array.Add(ReadUnsigned16BE());
						break;
					case "unsigned24":
						array.Add((long)ReadUnsigned24());
						break;
					case "unsigned24be":
						array.Add((long)ReadUnsigned24BE());
						break;
					case "unsigned32":
						array.Add(ReadUnsigned32());
						break;
					case "unsigned32be":
						array.Add((long)ReadUnsigned32BE());
						break;
					case "signed8":
						array.Add(ReadSigned8());
						break;
					case "signed16":
						array.Add(ReadSigned16());
						break;
					case "signed16be":
						array.Add(ReadSigned16BE());
						break;
					case "signed32":
						array.Add(ReadSigned32());
						break;
					case "string":
						array.Add(ReadString());
						break;
					default:
						throw new NotImplementedException();
				}
			}

			return array;
		}

		/// <summary>
		/// Returns null for an unknown type name, while ReadSimpleArray throws in that case.
		/// </summary>
		public static MethodInfo GetReadMethod(string name)
		{
			switch (name)
			{
				case "unsigned8":
					return typeof(DataStreamBase).GetMethod("ReadUnsigned8");
				case "unsigned16":
					return typeof(DataStreamBase).GetMethod("ReadUnsigned16");
				case "unsigned16be":
					return typeof(DataStreamBase).GetMethod("ReadUnsigned16BE");
				case "unsigned24":
					return typeof(DataStreamBase).GetMethod("ReadUnsigned24");
				case "unsigned24be":
					return typeof(DataStreamBase).GetMethod("ReadUnsigned24BE");
				case "unsigned32":
					return typeof(DataStreamBase).GetMethod("ReadUnsigned32");
				case "unsigned32be":
					return typeof(DataStreamBase).GetMethod("ReadUnsigned32BE");
				case "string":
					return typeof(DataStreamBase).GetMethod("ReadString");
				case "signed8":
					return typeof(DataStreamBase).GetMethod("ReadSigned8");
				case "signed16":
					return typeof(DataStreamBase).GetMethod("ReadSigned16");
				case "signed16be":
					return typeof(DataStreamBase).GetMethod("ReadSigned16BE");
				case "signed32":
					return typeof(DataStreamBase).GetMethod("ReadSigned32");
				default:
					return null;
			}
		}
		#endregion

		#region Writers
		public void WriteFrequency(object time, object frequency, object frequencyDivisor)
		{
			if (!(time is long))
			{
				throw new RuntimeInvalidTypeException("frequency time");
			}
			else if (!(frequency is long))
			{
				throw new RuntimeInvalidTypeException("frequency frequency");
			}
			else if (!(frequencyDivisor is long))
			{
				throw new RuntimeInvalidTypeException("frequency frequencyDivisor");
			}

			int itime = (int)(long)time;
			int ifreq = (int)(long)frequency;
			int ifreqdivisor = (int)(long)frequencyDivisor;

			double timeIndex = 0.0;
			// One step of 1/44100 seconds, so time counts samples at 44.1 kHz.
			double timeIncrement = 22.675736961451247e-6;
			for (int i = 0; i < itime; ++i )
			{
				double sin;
				if (ifreq != 0)
				{
					// Phase rate is divisor/frequency cycles per second; a zero frequency writes
					// silence.
					sin = 5000.0 * Math.Sin(2 * Math.PI * ((double)ifreqdivisor / (double)ifreq) * timeIndex);
				}
				else
					sin = 0.0;

				// Anything beyond ±1 is clipped to full ±5000, so the output is a square wave
				// rather than a sine.
				if (sin > 1.0) sin = 5000.0;
				if (sin < -1.0) sin = -5000.0;

				timeIndex += timeIncrement;

				int isin = (int)sin;
				int output0 = isin & 0xff;
				int output1 = (isin >> 8);
				// Each sample is written as a 16-bit little-endian value, low byte first.
				WriteUnsigned8((byte)(output0));
				WriteUnsigned8((byte)(output1));
			}
		}

		public void Fill(object amount, object value)
		{
			for(int i = 0; i < (int)(long)amount; ++i )
			{
				WriteUnsigned8((byte)(long)value);
			}
		}			
			
		public void Copy(object from, object length)
		{
			long copyFrom = (long)from;
			long copyLength = (long)length;
			if(copyFrom < 0)
			{
				// A negative from is taken relative to the current position, e.g. -4 at position
				// 10 copies from 6.
				copyFrom = Position + copyFrom;
				CopyBytes(copyFrom, SeekOrigin.Begin, (int)copyLength);
			}
			else
			{
				CopyBytes(copyFrom, SeekOrigin.Begin, (int)copyLength);
			}
		}

		public static MethodInfo GetWriteMethod(string name)
		{
			switch (name)
			{
				case "unsigned8":
					return typeof(DataStreamBase).GetMethod("WriteUnsigned8", new Type[] { typeof(object) });
				case "unsigned16":
					return typeof(DataStreamBase).GetMethod("WriteUnsigned16", new Type[] { typeof(object) });
				case "unsigned32":
					return typeof(DataStreamBase).GetMethod("WriteUnsigned32", new Type[] { typeof(object) });
				default:
					throw new NotImplementedException();
			}
		}

		public abstract void WriteUnsigned8(object obj);
		public abstract void WriteUnsigned8(byte obj);
		public abstract void WriteUnsigned16(object obj);
		public abstract void WriteUnsigned16(ushort obj);
		public abstract void WriteUnsigned32(object obj);
		public abstract void WriteUnsigned32(uint obj);
		public abstract void WriteBytes(byte[] bytes);
		public abstract void WriteBytes(byte[] bytes, int offset, int length);
		#endregion

		#region Navigators
		/// <summary>
		/// Copies count bytes from offset to the current position; if the source runs past the end,
		/// the available bytes are repeated to fill count, as in back-reference copying. With no
		/// byte available it reports false and writes nothing.
		/// </summary>
		public bool CopyBytes(long offset, System.IO.SeekOrigin origin, int count)
		{
			long start = Position;
			
			try
			{
				Seek(offset, origin);
			}
			catch
			{
				// An invalid seek reports false and leaves nothing written.
				return false;
			}

			if (Position + count <= Size)
			{
				byte[] bytes = ReadBytes(count);
				Seek(start, SeekOrigin.Begin);
				WriteBytes(bytes);
			}
			else
			{
				// repeatedly
				int available = (int)(Size - Position);
				byte[] bytes = ReadBytes(available);
				Seek(start, SeekOrigin.Begin);
				if (available == 0)
					return false;
				for (int i = 0; i < (count / available); i++)
				{
					WriteBytes(bytes);
				}

				// Writes the leftover bytes of the last repeat, e.g. count 10 with 4 available
				// gives 2 full copies plus 2 more bytes.
				WriteBytes(bytes, 0, count % available);
			}
			return true;
		}

		public abstract void Seek(long offset, System.IO.SeekOrigin origin);
		public abstract long Position { get; }
		public abstract long Size { get; }
		uint m_seekAheadBits;
		int m_seekAheadReadyBits;
		private uint ReadBits(int bits)
		{
			if(bits == 8 && m_seekAheadReadyBits == 0)
			{
				byte value = ReadByte();
				return value;
			}
			if (m_seekAheadReadyBits < bits)
			{
				uint temp = ReadByte();
				temp <<= m_seekAheadReadyBits;
				m_seekAheadBits |= temp;
				m_seekAheadReadyBits += 8;
			}

			uint resultBits = m_seekAheadBits >> (m_seekAheadReadyBits - bits);
			uint resultMask = BitMasks[bits];
			uint result = resultBits & resultMask;
			m_seekAheadReadyBits -= bits;
			return 0;
		}
			
		public void Seek(object offset)
		{
			Seek((long)offset, SeekOrigin.Begin);
		}
		
		public long BytesRemaining
		{
			get { return Size - Position; }
		}
	
		public void SeekForward(object amount)
		{
			Seek((long)amount, SeekOrigin.Current);
		}

		public void SeekPush()
		{
			m_seekStack.Push(Position);
		}

		/// <summary>
		/// Restores the position saved by the matching SeekPush, last in first out.
		/// </summary>
		public void SeekPop()
		{
			if (m_seekStack.Count == 0)
			{
				throw new SeekStackEmptyException();
			}
			Seek(m_seekStack.Pop(), SeekOrigin.Begin);
		}

		public virtual DataStreamBase GetParent()
		{
			return null;
		}
		#endregion
	}
}
