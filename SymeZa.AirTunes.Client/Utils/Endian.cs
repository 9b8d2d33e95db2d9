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

		/// <summary>
		/// Writes value at offset in network order.
		/// </summary>
		public static void PutBEUInt32(byte[] data, int offset, uint value)
		{
			byte[] bytes = BitConverter.GetBytes(value);
			BEArray(bytes);
			Array.Copy(bytes, 0, data, offset, 4);
		}

		/// <summary>
		/// Reads a network-order value at offset.
		/// </summary>
		public static uint GetBEUInt32(byte[] data, int offset)
		{
			byte[] bytes = new byte[4];
			Array.Copy(data, offset, bytes, 0, 4);
			BEArray(bytes);
			return BitConverter.ToUInt32(bytes, 0);
		}
	}
}
