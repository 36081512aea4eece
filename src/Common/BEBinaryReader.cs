/*
 * Reads multi-byte numbers in big-endian order on top of BinaryReader. Each override reads the
 * exact byte count through ReadFully, reverses the bytes and decodes them with BitConverter. On a
 * little-endian host this turns big-endian input into the right value. Single bytes, strings and
 * other reads are left to the base class.
 */
using System;
using System.IO;
using System.Text;

namespace TCIntegratorCommHelper.Common
{
	public class BEBinaryReader : BinaryReader
	{
		public BEBinaryReader(Stream stream) : base(stream)
		{
		}

		public BEBinaryReader(Stream input, Encoding encoding) : base(input, encoding)
		{
		}

		/// <summary>
		/// Fills the buffer across partial reads, as the base class's readers do, and throws
		/// EndOfStreamException when the stream ends first.
		/// </summary>
		private void ReadFully(byte[] buffer)
		{
			byte[] bytes = this.ReadBytes(buffer.Length);
			// A short result means the stream ended first. The bytes already read stay consumed,
			// so the position is not restored.
			if (bytes.Length < buffer.Length)
			{
				throw new EndOfStreamException();
			}
			bytes.CopyTo(buffer, 0);
		}

		public override double ReadDouble()
		{
			byte[] numArray = new byte[8];
			this.ReadFully(numArray);
			Array.Reverse(numArray);
			return BitConverter.ToDouble(numArray, 0);
		}

		public override short ReadInt16()
		{
			byte[] numArray = new byte[2];
			this.ReadFully(numArray);
			Array.Reverse(numArray);
			return BitConverter.ToInt16(numArray, 0);
		}

		/// <summary>
		/// For input 00 00 01 02, the reversed array 02 01 00 00 decodes to 258.
		/// </summary>
		public override int ReadInt32()
		{
			byte[] numArray = new byte[4];
			this.ReadFully(numArray);
			Array.Reverse(numArray);
			return BitConverter.ToInt32(numArray, 0);
		}

		public override long ReadInt64()
		{
			byte[] numArray = new byte[8];
			this.ReadFully(numArray);
			Array.Reverse(numArray);
			return BitConverter.ToInt64(numArray, 0);
		}

		public override float ReadSingle()
		{
			byte[] numArray = new byte[4];
			this.ReadFully(numArray);
			Array.Reverse(numArray);
			return BitConverter.ToSingle(numArray, 0);
		}

		[CLSCompliant(false)]
		public override ushort ReadUInt16()
		{
			byte[] numArray = new byte[2];
			this.ReadFully(numArray);
			Array.Reverse(numArray);
			return BitConverter.ToUInt16(numArray, 0);
		}

		[CLSCompliant(false)]
		public override uint ReadUInt32()
		{
			byte[] numArray = new byte[4];
			this.ReadFully(numArray);
			Array.Reverse(numArray);
			return BitConverter.ToUInt32(numArray, 0);
		}

		[CLSCompliant(false)]
		public override ulong ReadUInt64()
		{
			byte[] numArray = new byte[8];
			this.ReadFully(numArray);
			Array.Reverse(numArray);
			return BitConverter.ToUInt64(numArray, 0);
		}
	}
}
