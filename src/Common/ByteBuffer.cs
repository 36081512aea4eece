/*
 * Keeps bytes in one MemoryStream that a reader and a writer share, so both move the same position
 * and a write advances where the next read starts. The constructor flag picks the standard
 * little-endian BinaryReader and BinaryWriter or the big-endian ones, and each Write returns the
 * buffer so calls chain.
 */
using System.IO;

namespace TCIntegratorCommHelper.Common
{
    /// <summary>
    /// Bytes kept in a MemoryStream, with numbers read and written little-endian by default, or
    /// big-endian (network order) when littleEndian is false.
    /// </summary>
    internal class ByteBuffer
    {
        private readonly MemoryStream stream;
        private readonly BinaryReader reader;
        private readonly BinaryWriter writer;

        public ByteBuffer(int capacity, bool littleEndian = true) : this(new MemoryStream(capacity), littleEndian)
        {
        }

        private ByteBuffer(MemoryStream stream, bool littleEndian)
        {
            this.stream = stream;
            reader = littleEndian ? new BinaryReader(stream) : new BEBinaryReader(stream);
            writer = littleEndian ? new BinaryWriter(stream) : new BEBinaryWriter(stream);
        }

        public static ByteBuffer Wrap(byte[] bytes, bool littleEndian = true)
        {
            // A MemoryStream over an existing array can't grow, so writing past its length throws;
            // reads start at its first byte.
            return new ByteBuffer(new MemoryStream(bytes), littleEndian);
        }

        public int ReadInt32()
        {
            return reader.ReadInt32();
        }

        public ByteBuffer Write(int value)
        {
            writer.Write(value);
            return this;
        }

        public ByteBuffer Write(byte value)
        {
            writer.Write(value);
            return this;
        }

        public byte[] ToArray()
        {
            return stream.ToArray();
        }
    }
}
