/*
 * Receives RTP control packets and accepts only sync payloads. Each sync packet is parsed, its
 * 32-bit timestamp is widened to 64 bits, and the result is raised through PlayTimestampTime
 * together with the sender's time. The class also turns gaps reported by the audio side into
 * resend requests, numbered by its own counter and sent from this connection's UDP client to
 * RemoteAddress. No request is sent until RemoteAddress is set.
 */
using System;
using System.Net;
using SymeZa.AirTunes.Client.Rtp;
using SymeZa.AirTunes.Server.IPNetworking;
using SymeZa.AirTunes.Server.Rtp.Audio;

namespace SymeZa.AirTunes.Server.Rtp
{
	delegate void PlayTimestampTimeEventHandler( RtpControlConnection sender, ulong timestamp, TimeSpan atTime );

	delegate void TimingDeltaEventHandler( RtpTimingConnection sender, double delta );

	/// <summary>
	/// Takes the sender's sync packets, which pair a timestamp with the sender's time it plays at,
	/// and asks the sender to send missing audio packets again.
	/// </summary>
	class RtpControlConnection : RtpConnection
	{
		private const byte kRTPSyncPayloadType = 0x54;
		private const byte kRTPResendPayloadType = 0x55;

		/// <summary>
		/// A fixer of its own, so control timestamps are widened independently of the audio
		/// connection's timestamps.
		/// </summary>
		private RtpTimestampFixer mTimestampFixer = new RtpTimestampFixer();
		private ushort mResendSequenceNumber;

		public RtpControlConnection( SyncCloseSignaler closeSignaler ) : base( closeSignaler )
		{
		}

		public event PlayTimestampTimeEventHandler PlayTimestampTime;

		/// <summary>
		/// The sender's control port, where resend requests go.
		/// </summary>
		public IPEndPoint RemoteAddress { get; set; }

		public uint SamplesPerPacket { get; set; }

		protected override int PreferredPort
		{
			get
			{
				return -1;
			}
		}

		protected override bool AcceptsPayloadType( byte payloadType )
		{
			// Packets of any other payload type are turned away before HandlePacket.
			return payloadType == kRTPSyncPayloadType;
		}

		protected override void HandlePacket( RtpHeader header, byte[] packetData )
		{
			SyncPacket sync = SyncPacket.PacketFromData( header, packetData );
			if ( sync == null )
			{
				// A malformed sync packet is logged and skipped, so no timing event is raised for
				// it.
				Logger.Write( "Received sync packet with invalid data" );
				return;
			}

			ulong timestamp = mTimestampFixer.FullTimestampForTimestamp( sync.NowTimestamp );
			if ( PlayTimestampTime != null )
			{
				PlayTimestampTime( this, timestamp, sync.CurrentTime.Time );
			}
		}

		public void ReceivedNewSequenceNumber( ushort seqNum, RtpResendRange missingSequenceRange )
		{
			// Nothing is sent when no packets were skipped or when the sender's control port is
			// not yet known.
			if ( missingSequenceRange == null || RemoteAddress == null )
			{
				return;
			}

			Logger.Write( "Missing {0} packets from {1}, asking for them again", missingSequenceRange.Count, missingSequenceRange.First );
			RtpHeader header = new RtpHeader();
			header.PayloadType = kRTPResendPayloadType;
			header.Marker = true;
			// Post-increment, so the first request carries 0, and the ushort wraps from 65535 back
			// to 0.
			header.SequenceNumber = mResendSequenceNumber++;
			byte[] data = new ResendPacket( header, missingSequenceRange.First, missingSequenceRange.Count ).PacketData;
			mUdpClient.Send( data, data.Length, RemoteAddress );
		}

		public void ReceivedOldSequenceNumber( ushort seqNum )
		{
			Logger.Write( 3, "Received resent packet {0}", seqNum );
		}
	}
}
