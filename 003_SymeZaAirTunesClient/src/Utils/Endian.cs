using System;

namespace SymeZa.AirTunes.Client.Utils
{
	/// <summary>
	/// Converts between this machine's byte order and the network's big-endian order, in place.
	/// </summary>
	static class Endian
	{
		public static void Swap(ref ushort value)
		{
			value = (ushort)((value >> 8) | (value << 8));
		}

		public static void LEArray(byte[] data, int offset, int length)
		{
			if (BitConverter.IsLittleEndian)
			{
				Array.Reverse(data, offset, length);
			}
		}

		public static void LEArray(byte[] data)
		{
			LEArray(data, 0, data.Length);
		}

		public static void BEArray(byte[] data)
		{
			LEArray(data, 0, data.Length);
		}
	}
}
