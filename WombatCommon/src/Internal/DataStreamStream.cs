/*
 * Base for data streams backed by a .NET Stream and a BinaryReader, which subclasses set up in
 * EnsureStreamOpen. Each member calls EnsureStreamOpen before touching m_stream or m_reader.
 * ReadByte and ReadBytes fill positions outside the stream with OOBValue instead of failing. The
 * other typed reads go straight to the BinaryReader and widen their results to Int64.
 */
using System;
using System.IO;
using System.Linq;

namespace WombatCommon.Internal {
    public abstract class DataStreamStream : DataStreamBase {
        protected Stream m_stream = null;
        protected BinaryReader m_reader = null;

        protected abstract void EnsureStreamOpen();

        internal DataStreamStream() {

        }

        public override BinaryReader GetReader() {
            EnsureStreamOpen();
            return m_reader;
        }

        public override void SaveToFile(string name) {
            EnsureStreamOpen();
            // The whole stream is written from offset 0 whatever the current position; that
            // position is restored afterwards, so a save does not move the read cursor.
            long old = m_stream.Position;
            using (FileStream outFile = File.Create(name)) {
                m_stream.Seek(0, SeekOrigin.Begin);
                byte[] data = ReadBytes((int)m_stream.Length);

                outFile.Write(data, 0, data.Length);
            }

            m_stream.Seek(old, SeekOrigin.Begin); // restore after saving
        }

        public override byte ReadByte() {
            EnsureStreamOpen();

            // A position below 0, or at or past Size, yields OOBValue and leaves the position
            // unchanged.
            if (m_reader.BaseStream.Position >= 0 && m_reader.BaseStream.Position < Size) {
                return m_reader.ReadByte();
            } else {
                return OOBValue;
            }
        }

        public override byte[] ReadBytes(int count) {
            if (count == 0) {
                return new byte[] { };
            }

            EnsureStreamOpen();

            /* There's a number of nasty corner cases which are handled in a loop below to avoid exceptions. */
            if (m_reader.BaseStream.Position >= 0 && m_reader.BaseStream.Position <= Size - count) {
                return m_reader.ReadBytes(count); // fastest case
            } else {
                // Example with Length 10, position 8 and count 5: startSize 0, endSize 5 - 10 + 8
                // = 3 and midSize 2, giving two real bytes and then three OOBValue bytes. At
                // position -3 the front gets three OOBValue bytes, and the two real bytes come
                // from offset 0.
                byte[] result = new byte[count];

                // OOB at start.
                Int32 startSize = (int)(-m_reader.BaseStream.Position);
                startSize = Math.Max(startSize, 0);
                startSize = Math.Min(startSize, count);

                for (Int32 i = 0; i < startSize; i++) {
                    result[i] = OOBValue;
                }

                Int32 endSize = (int)((count) - m_reader.BaseStream.Length + m_reader.BaseStream.Position);
                endSize = Math.Max(endSize, 0);
                endSize = Math.Min(endSize, count - startSize);
                Int32 midSize = count - startSize - endSize;

                for (Int32 i = 0; i < endSize; i++) {
                    result[i + startSize + midSize] = OOBValue;
                }

                // Regular data
                if (m_reader.BaseStream.Position < 0) {
                    m_reader.BaseStream.Seek(0, SeekOrigin.Begin);
                }

                // A position past the end gives midSize 0, so the result is all OOBValue.
                Array.Copy(m_reader.ReadBytes(midSize), 0, result, startSize, midSize);

                return result;
            }
        }

        public override Int64 ReadUnsigned16() {
            EnsureStreamOpen();
            // Unlike ReadByte, these reads have no range check; BinaryReader throws
            // EndOfStreamException when too few bytes remain.
            return m_reader.ReadUInt16();
        }

        public override Int64 ReadUnsigned32() {
            EnsureStreamOpen();
            return m_reader.ReadUInt32();
        }

        public override Int64 ReadSigned8() {
            EnsureStreamOpen();
            return m_reader.ReadSByte();
        }

        public override Int64 ReadSigned16() {
            EnsureStreamOpen();
            return m_reader.ReadInt16();
        }

        public override Int64 ReadSigned32() {
            EnsureStreamOpen();
            return m_reader.ReadInt32();
        }

        public override void Seek(Int64 offset, SeekOrigin origin) {
            EnsureStreamOpen();
            m_stream.Seek(offset, origin);
        }

        public override Int64 Position {
            get {
                EnsureStreamOpen();
                return m_stream.Position;
            }
        }
    }
}
