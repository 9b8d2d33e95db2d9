using System;

namespace SymeZa.AirTunes
{
	/// <summary>
	/// The first four bytes of every packet on the audio, control and timing channels: version 2,
	/// the extension bit, the marker bit, the payload type and a big-endian sequence number.
	/// </summary>
	public class RtpHeader
	{
		public const int kRTPHeaderSize = 4;

		private bool mExtension;
		private bool mMarker;
		private byte mPayloadType;
		private ushort mSequenceNumber;

		public bool Extension
		{
			get { return mExtension; }
			set { mExtension = value; }
		}

		public bool Marker
		{
			get { return mMarker; }
			set { mMarker = value; }
		}

		public byte PayloadType
		{
			get { return mPayloadType; }
			set { mPayloadType = (byte)(value & 0x7F); }
		}

		public ushort SequenceNumber
		{
			get { return mSequenceNumber; }
			set { mSequenceNumber = value; }
		}

		public byte[] PacketData
		{
			get
			{
				byte[] data = new byte[kRTPHeaderSize];
				data[0] = (byte)(0x80 | (mExtension ? 0x10 : 0));
				data[1] = (byte)((mMarker ? 0x80 : 0) | mPayloadType);
				data[2] = (byte)(mSequenceNumber >> 8);
				data[3] = (byte)mSequenceNumber;
				return data;
			}
		}

		/// <summary>
		/// Null when the data is too short to hold a header.
		/// </summary>
		public static RtpHeader PacketFromData(byte[] data)
		{
			if (data == null || data.Length < kRTPHeaderSize)
			{
				return null;
			}

			RtpHeader header = new RtpHeader();
			header.mExtension = (data[0] & 0x10) != 0;
			header.mMarker = (data[1] & 0x80) != 0;
			header.mPayloadType = (byte)(data[1] & 0x7F);
			header.mSequenceNumber = (ushort)((data[2] << 8) | data[3]);
			return header;
		}
	}

	public static class RtpTiming
	{
		private static readonly DateTime kEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// The clock both sides of a stream keep their times on: time since 1970.
		/// </summary>
		public static TimeSpan Now
		{
			get { return DateTime.UtcNow - kEpoch; }
		}
	}

	public static class RtpHelper
	{
		public const double SecondsFrom1900To1970 = 2208988800.0;
		public const double MaxUintPlus1 = 4294967296.0;
	}
}
