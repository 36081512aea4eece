/*
 * Writes multi-byte numbers in big-endian order on top of BinaryWriter, mirroring BEBinaryReader.
 * Each override gets the value's bytes from BitConverter, reverses them and writes the array
 * through the base Write(byte[]) overload.
 */
using System;
using System.IO;
using System.Text;

namespace TCIntegratorCommHelper.Common
{
	public class BEBinaryWriter : BinaryWriter
	{
		public BEBinaryWriter()
		{
		}

		public BEBinaryWriter(Stream output) : base(output)
		{
		}

		public BEBinaryWriter(Stream output, Encoding encoding) : base(output, encoding)
		{
		}

		public override void Write(double value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes, 0, 8);
			// This resolves to the byte[] overload, not this method, so there is no recursion.
			this.Write(bytes);
		}

		public override void Write(short value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes, 0, 2);
			this.Write(bytes);
		}

		public override void Write(int value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes, 0, 4);
			// For example, Write(258) emits 00 00 01 02.
			this.Write(bytes);
		}

		public override void Write(long value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes, 0, 8);
			this.Write(bytes);
		}

		public override void Write(float value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes, 0, 4);
			this.Write(bytes);
		}

		[CLSCompliant(false)]
		public override void Write(ushort value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes, 0, 2);
			this.Write(bytes);
		}

		[CLSCompliant(false)]
		public override void Write(uint value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes, 0, 4);
			this.Write(bytes);
		}

		[CLSCompliant(false)]
		public override void Write(ulong value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes, 0, 8);
			this.Write(bytes);
		}
	}
}
