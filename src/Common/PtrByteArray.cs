/*
 * Holds a byte array in a public field, so every holder of the object sees any array later
 * assigned to value.
 */
namespace TCIntegratorCommHelper.Common
{
	internal class PtrByteArray
	{
		public byte[] value;

		public PtrByteArray()
		{
		}

		public PtrByteArray(byte[] bytes)
		{
			this.value = bytes;
		}
	}
}
