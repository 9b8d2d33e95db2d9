/*
 * Serializes a tagged block as a 4-byte tag, a 4-byte length and a payload that each subclass
 * supplies through InternalData; Data rebuilds the array on every read.
 */
using System;
using System.Text;
using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Client.Daap
{
	abstract class DaapBlock
	{
		private UInt32 mTag = 0;
		
		protected DaapBlock(UInt32 tag) 
		{
			mTag = tag;
		}

		public Byte[] Data
		{
			get
			{
				Byte[] internalData = this.InternalData;
				Int32 length = internalData.Length;
				// The length field counts only the payload, so a 5-byte payload yields a 13-byte
				// array carrying 5.
				Int32 dataLength = length + 4 + 4;

                Byte[] data = new Byte[dataLength];

				Byte[] tag = BitConverter.GetBytes(mTag);
				Endian.BEArray(tag);
				Array.Copy(tag, 0, data, 0, 4);

				Byte[] lengthBytes = BitConverter.GetBytes(length);
				Endian.BEArray(lengthBytes);
				Array.Copy(lengthBytes, 0, data, 4, 4);

				Array.Copy(internalData, 0, data, 8, internalData.Length);

                return data;
			}
		}

		protected UInt32 Tag
		{
			get { return mTag; }
		}

		abstract protected Byte[] InternalData
		{
			get;
		}
	}
}
