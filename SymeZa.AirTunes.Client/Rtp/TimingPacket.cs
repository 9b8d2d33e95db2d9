/*
 * Models a 32-byte timing packet: the RTP header at the start, then, from offset 4, a 32-bit
 * timestamp and three time fields (reference, received, send), each an integer word and a fraction
 * word. PacketFromData parses a received buffer. The public constructor builds a request carrying
 * only the send time. PacketData writes the same layout back out.
 */
using System;
using System.Text;
using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Client.Rtp
{
    class TimingPacket
    {
        private RtpHeader mRTPHeader;
		private UInt32 mTimestamp = 0;
		private RtpTimeField mReferenceTime;
		private RtpTimeField mReceivedTime;
		private RtpTimeField mSendTime;

		public const Int32 kRTPTimingPacketSize = 32;

		private TimingPacket(RtpHeader header, Byte[] packetData)
		{
			mRTPHeader = header;

			// Endian.LEArray reorders each 4-byte word in place before BitConverter reads it, so
			// parsing changes the caller's packetData array.
			Endian.LEArray(packetData, 4, 4);
			mTimestamp = BitConverter.ToUInt32(packetData, 4);

			Endian.LEArray(packetData, 8, 4);
			mReferenceTime.Integer = BitConverter.ToUInt32(packetData, 8);

			Endian.LEArray(packetData, 12, 4);
			mReferenceTime.Fraction = BitConverter.ToUInt32(packetData, 12);

			Endian.LEArray(packetData, 16, 4);
			mReceivedTime.Integer = BitConverter.ToUInt32(packetData, 16);

			Endian.LEArray(packetData, 20, 4);
			mReceivedTime.Fraction = BitConverter.ToUInt32(packetData, 20);

			Endian.LEArray(packetData, 24, 4);
			mSendTime.Integer = BitConverter.ToUInt32(packetData, 24);

			Endian.LEArray(packetData, 28, 4);
			mSendTime.Fraction = BitConverter.ToUInt32(packetData, 28);
		}

		/// <summary>
		/// A timing request, stamped with the time it is sent.
		/// </summary>
		public TimingPacket(RtpHeader header, RtpTimeField sentTime)
		{
			mRTPHeader = header;
			// mTimestamp stays 0, and the reference and received times keep their default values
			// until set through the properties.
			mSendTime = sentTime;
		}

		#region Public Properties

		public Byte[] PacketData
		{
			get 
			{
				Byte[] packetData = new Byte[kRTPTimingPacketSize];
					
				Byte[] rtpHeaderData = mRTPHeader.PacketData;
				// The header fills the start of the buffer; the fields written below start at
				// offset 4.
				Array.Copy(rtpHeaderData, 0, packetData, 0, RtpHeader.kRTPHeaderSize);

				// Each value passes through Endian.LEArray as in the parsing constructor, so a
				// parsed packet serializes back to the same byte layout.
				Byte[] timestamp = BitConverter.GetBytes(mTimestamp);
				Endian.LEArray(timestamp);
				Array.Copy(timestamp, 0, packetData, 4, 4);

				Byte[] refIntData = BitConverter.GetBytes(mReferenceTime.Integer);
				Endian.LEArray(refIntData);
				Array.Copy(refIntData, 0, packetData, 8, 4);
				Byte[] refFracData = BitConverter.GetBytes(mReferenceTime.Fraction);
				Endian.LEArray(refFracData);
				Array.Copy(refFracData, 0, packetData, 12, 4);

				Byte[] recvIntData = BitConverter.GetBytes(mReceivedTime.Integer);
				Endian.LEArray(recvIntData);
				Array.Copy(recvIntData, 0, packetData, 16, 4);
				Byte[] recvFracData = BitConverter.GetBytes(mReceivedTime.Fraction);
				Endian.LEArray(recvFracData);
				Array.Copy(recvFracData, 0, packetData, 20, 4);

				Byte[] sendIntData = BitConverter.GetBytes(mSendTime.Integer);
				Endian.LEArray(sendIntData);
				Array.Copy(sendIntData, 0, packetData, 24, 4);
				Byte[] sendFracData = BitConverter.GetBytes(mSendTime.Fraction);
				Endian.LEArray(sendFracData);
				Array.Copy(sendFracData, 0, packetData, 28, 4);
				
				return packetData;
			}
		}

		public static TimingPacket PacketFromData(RtpHeader header, Byte[] packetData)
		{
			// Any length other than exactly 32 yields null instead of an exception, so callers
			// must check the result.
			if (packetData.Length != kRTPTimingPacketSize) 
			{
				return null;
			}

			return new TimingPacket(header, packetData);
		}

		public RtpTimeField ReferenceTime
		{
			get { return mReferenceTime; }
			set { mReferenceTime = value; }
		}

		public RtpTimeField ReceivedTime
		{
			get { return mReceivedTime; }
			set { mReceivedTime = value; }
		}

		public RtpTimeField SentTime
		{
			get { return mSendTime; }
			set { mSendTime = value; }
		}

		#endregion
	}
}
