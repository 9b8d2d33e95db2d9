using System;
using SymeZa.AirTunes.Client.Utils;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	/// <summary>
	/// One received audio packet, decrypted and decoded: the RTP header, a big-endian timestamp and
	/// SSRC, then the AES-encrypted ALAC frame.
	/// </summary>
	class RtpAudioPacket
	{
		private const int kAudioHeaderSize = 12;

		private RtpHeader mHeader;
		private uint mTimestamp;
		private byte[] mPcm;

		private RtpAudioPacket( RtpHeader header, uint timestamp, byte[] pcm )
		{
			mHeader = header;
			mTimestamp = timestamp;
			mPcm = pcm;
		}

		public ushort SequenceNumber
		{
			get { return mHeader.SequenceNumber; }
		}

		public uint Timestamp
		{
			get { return mTimestamp; }
		}

		/// <summary>
		/// Interleaved little-endian 16-bit stereo samples.
		/// </summary>
		public byte[] Pcm
		{
			get { return mPcm; }
		}

		/// <summary>
		/// Null when the packet is too short or its frame does not decode.
		/// </summary>
		public static RtpAudioPacket PacketFromData( RtpHeader header, byte[] data, Decoder decoder )
		{
			if ( data.Length <= kAudioHeaderSize )
			{
				return null;
			}

			uint timestamp = Endian.GetBEUInt32( data, 4 );
			byte[] payload = new byte[data.Length - kAudioHeaderSize];
			Array.Copy( data, kAudioHeaderSize, payload, 0, payload.Length );

			try
			{
				byte[] frame = Decrypter.Decrypt( payload, SessionKey.AesKey, SessionKey.AesIV );
				return new RtpAudioPacket( header, timestamp, decoder.Decode( frame ) );
			}
			catch ( ArgumentException e )
			{
				Logger.Write( "Couldn't decode audio packet {0}: {1}", header.SequenceNumber, e.Message );
				return null;
			}
			catch ( IndexOutOfRangeException )
			{
				Logger.Write( "Couldn't decode audio packet {0}", header.SequenceNumber );
				return null;
			}
		}
	}
}
