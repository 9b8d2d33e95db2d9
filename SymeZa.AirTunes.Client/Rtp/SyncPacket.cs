using System;
using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Client.Rtp
{
	/// <summary>
	/// Tells a speaker which timestamp is playing now: the RTP header, the timestamp playing at
	/// CurrentTime, CurrentTime itself and the next timestamp to be sent, 20 bytes in all.
	/// </summary>
	class SyncPacket
	{
		public const int kRTPSyncPacketSize = 20;

		private RtpHeader mRTPHeader;

		public SyncPacket(RtpHeader header)
		{
			mRTPHeader = header;
		}

		public uint NowTimestamp { get; set; }

		public uint NextTimestamp { get; set; }

		public RtpTimeField CurrentTime { get; set; }

		public byte[] PacketData
		{
			get
			{
				byte[] data = new byte[kRTPSyncPacketSize];
				Array.Copy(mRTPHeader.PacketData, 0, data, 0, RtpHeader.kRTPHeaderSize);
				Endian.PutBEUInt32(data, 4, NowTimestamp);
				Endian.PutBEUInt32(data, 8, CurrentTime.Integer);
				Endian.PutBEUInt32(data, 12, CurrentTime.Fraction);
				Endian.PutBEUInt32(data, 16, NextTimestamp);
				return data;
			}
		}

		/// <summary>
		/// Null when the data is not a sync packet's size.
		/// </summary>
		public static SyncPacket PacketFromData(RtpHeader header, byte[] data)
		{
			if (data.Length != kRTPSyncPacketSize)
			{
				return null;
			}

			SyncPacket packet = new SyncPacket(header);
			packet.NowTimestamp = Endian.GetBEUInt32(data, 4);
			RtpTimeField time = new RtpTimeField();
			time.Integer = Endian.GetBEUInt32(data, 8);
			time.Fraction = Endian.GetBEUInt32(data, 12);
			packet.CurrentTime = time;
			packet.NextTimestamp = Endian.GetBEUInt32(data, 16);
			return packet;
		}
	}

	/// <summary>
	/// A speaker's request to send again Count packets from MissedSeqNum on: the RTP header, then
	/// both numbers big-endian, 8 bytes in all.
	/// </summary>
	class ResendPacket
	{
		public const int kRTPResendPacketSize = 8;

		private RtpHeader mRTPHeader;

		public ResendPacket(RtpHeader header, ushort missedSeqNum, ushort count)
		{
			mRTPHeader = header;
			MissedSeqNum = missedSeqNum;
			Count = count;
		}

		public ushort MissedSeqNum { get; private set; }

		public ushort Count { get; private set; }

		public byte[] PacketData
		{
			get
			{
				byte[] data = new byte[kRTPResendPacketSize];
				Array.Copy(mRTPHeader.PacketData, 0, data, 0, RtpHeader.kRTPHeaderSize);
				data[4] = (byte)(MissedSeqNum >> 8);
				data[5] = (byte)MissedSeqNum;
				data[6] = (byte)(Count >> 8);
				data[7] = (byte)Count;
				return data;
			}
		}

		public static ResendPacket PacketFromData(RtpHeader header, byte[] data)
		{
			if (data.Length != kRTPResendPacketSize)
			{
				return null;
			}
			return new ResendPacket(header, (ushort)((data[4] << 8) | data[5]), (ushort)((data[6] << 8) | data[7]));
		}
	}
}
