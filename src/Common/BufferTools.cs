/*
 * Helpers for byte-level framing: reading a four-byte packet size, writing an int byte by byte in
 * reversed order, turning a string into null-terminated UTF-16 bytes, and stripping an XML
 * declaration.
 */
using System;
using System.Text;

namespace TCIntegratorCommHelper.Common
{
	internal class BufferTools
	{
		public int readPacketSize(ByteBuffer buf)
		{
			int size = 0;
			try
			{
				size = this.readPacketSize(buf.ToArray());
			}
			catch (Exception exception)
			{
				BALog.LogException(exception);
				// Any failure, such as a buffer shorter than four bytes, is logged and returned as
				// -1, so callers must check for a negative size.
				size = -1;
			}
			return size;
		}

		public int readPacketSize(byte[] buf)
		{
			// Reads only the first four bytes. Unlike the ByteBuffer overload, a shorter array
			// throws IndexOutOfRangeException here.
			return ByteBuffer.Wrap(new byte[] { buf[0], buf[1], buf[2], buf[3] }, false).ReadInt32();
		}

		public int readIntFromByteBuffer(ByteBuffer buf)
		{
			byte[] bytes = BitConverter.GetBytes(buf.ReadInt32());
			return ByteBuffer.Wrap(new byte[] {bytes[3], bytes[2], bytes[1], bytes[0] }).ReadInt32();
		}

		public void putInt(ByteBuffer buf, int val)
		{
			byte[] array = (new ByteBuffer(4, false)).Write(val).ToArray();
			// The four bytes go into buf from last to first.
			buf.Write(array[3]);
			buf.Write(array[2]);
			buf.Write(array[1]);
			buf.Write(array[0]);
		}

		public byte[] StringToWChars(string str)
		{
			// The two extra zero bytes end the string, so "AB" gives 41 00 42 00 00 00.
			byte[] bytes = new byte[str.Length * 2 + 2];
			Buffer.BlockCopy(Encoding.Unicode.GetBytes(str), 0, bytes, 0, str.Length * 2);
			return bytes;
		}

		public string stripXMLHeader(string xml)
		{
			string result = xml;
			int headerStart = xml.IndexOf("<?xml");
			if (headerStart >= 0)
			{
				// Uses the first "?>" in the whole string, and drops any text before the
				// declaration along with it. For example, "<?xml version=\"1.0\"?><a/>" becomes
				// "<a/>".
				int headerEnd = xml.IndexOf("?>");
				if (headerEnd > headerStart)
				{
					result = xml.Substring(headerEnd + 2);
				}
			}
			return result;
		}
	}
}
