using System;
using System.Net.Sockets;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	/// <summary>
	/// RtpAudioConnection - This class processes audio networking.  It does this by starting
	/// a thread which reads packets off of a UDP port, then passes them through to the
	/// RtpAudioPacketPlayer which is in charge of playing them.  When there is a missing packet, it is
	/// ignored; the demux is handling replacing with a silent packet.
	/// </summary>
	class RtpAudioConnection : RtpConnection
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="audioPlayerFactory">The audio player factory in charge of creating a new player</param>
		/// <param name="closeSignaler">SyncCloseSignaler shared among all connections</param>
		public RtpAudioConnection( ISyncedAudioPlayerFactory audioPlayerFactory, SyncCloseSignaler closeSignaler ) : base( closeSignaler )
		{
			// Decoder and player are built with the same frame count per packet, 352.
			mDecoder = new Decoder( kPacketFrameCount );
			mPlayer = new RtpAudioPacketPlayer( audioPlayerFactory, closeSignaler, kPacketFrameCount );
		}

		/// <summary>
		/// Delegate for incoming packets
		/// </summary>
		/// <param name="packetData"></param>
		protected override void HandlePacket( RtpHeader header, byte[] packetData )
		{
			RtpAudioPacket packet = RtpAudioPacket.PacketFromData( header, packetData, mDecoder );

			if ( packet == null )
			{
				Logger.Write( "Received audio packet with invalid header" );
				return;
			}
			// Newness and the missing range are checked before AddPacket, so they see the buffer
			// without this packet.
			if ( mPlayer.IsNewPacket( packet ) )
			{
				RtpResendRange resend = mPlayer.MissingRangeForNewPacket( packet );

				OnReceivedNewSequenceNumber( packet.SequenceNumber, resend );
			}
			else
			{
				OnReceivedOldSequenceNumber( packet.SequenceNumber );
			}


			// Both new and old packets, such as resends, go to the player.
			mPlayer.AddPacket( packet );
		}

		protected override bool AcceptsPayloadType( byte payloadType )
		{
			return payloadType == kRTPAudioPayloadType;
		}

		protected override int PreferredPort
		{
			get
			{
				// -1 skips the preferred-port attempt, so this socket always takes a system-chosen
				// port.
				return -1;
			}
		}



		
		// Start playing packets from the player
		public override void Run()
		{
			// The receive thread starts before the player.
			base.Run();
			// Start playing
			mPlayer.Run();
		}

		// Stop the playing of packets
		public override void Stop()
		{
			// The receive thread is stopped first so no packets are added while the player shuts
			// down.
			base.Stop();

			// Stop playing
			mPlayer.StopPlay();

			// Wait for the player to signal completion
			mPlayer.Stop();
		}

		internal RtpAudioPacketPlayer PacketPlayer
		{
			get
			{
				return this.mPlayer;
			}
			set
			{
				this.mPlayer = value;
			}
		}

		#region Deltas
		
		private void UpdateDeltas()
		{
			// Update deltas			
			mPlayer.PlaybackTimeDelta = mClockDelta + mTimestampDelta;

			if ( mHaveClockDelta && mHaveTimestampDelta )
			{
				mPlayer.CanStartPlaying();
			}
		}

		/// <summary>
		/// Sets the clock delta
		/// </summary>
		public double ClockDelta
		{
			set
			{
				mClockDelta = value;
				mHaveClockDelta = true;
				UpdateDeltas();
			}
		}

		/// <summary>
		/// Sets the 'now' playing point.
		/// </summary>
		/// <param name="timestamp">Timestamp</param>
		/// <param name="remoteTime">Remote device's time for the given timestamp</param>
		public void SetNowPlayingTimestamp( ulong timestamp, TimeSpan remoteTime )
		{

			// Time of current timestamp in local construct
			double ourTime = timestamp / (double) kSampleRate;

			// Example: timestamp 88200 at 44100 samples per second is 2.0 s; with a remote time of
			// 1.5 s the delta is 0.5 s.
			mTimestampDelta = ourTime - remoteTime.TotalSeconds;
			mHaveTimestampDelta = true;

			UpdateDeltas();
		}
		#endregion

		#region Volume
		// Volume
		public float PlaybackVolume
		{
			get
			{
				return mPlayer.PlaybackVolume;
			}
			set
			{
				mPlayer.PlaybackVolume = value;
			}
		}
		#endregion
		/// <summary>
		/// Flush out all packets from the buffer
		/// </summary>
		public void Flush()
		{
			mPlayer.Flush();
		}

		#region Events
		public event ReceivedNewSequenceNumberEventHandler ReceivedNewSequenceNumber;

		public event ReceivedOldSequenceNumberEventHandler ReceivedOldSequenceNumber;
		#endregion

		protected virtual void OnReceivedNewSequenceNumber( ushort seqNum, RtpResendRange missingSequenceRange )
		{
			if ( ReceivedNewSequenceNumber != null )
			{
				ReceivedNewSequenceNumber( this, seqNum, missingSequenceRange );
			}
		}

		protected virtual void OnReceivedOldSequenceNumber( ushort seqNum )
		{
			if ( ReceivedOldSequenceNumber != null )
			{
				ReceivedOldSequenceNumber( this, seqNum );
			}
		}


		#region Private var
		// RTP Audio defines
		// mDecoder - used to decode the raw Apple Lossless data to PCM
		// mPlayer - used to play received packets
		// m{}Delta - used for calculations to sync to sync to remote device
		// mHave{}Delta - keep track of if we've received said event

		private const int kRTPAudioPayloadType = 96;
		// Frame count per packet
		private const int kPacketFrameCount = 352;
		// Samples per second
		private const int kSampleRate = 44100;

		// Workhorses
		private RtpAudioPacketPlayer mPlayer;
		private Decoder mDecoder;

		// Playback calculation information
		private double mClockDelta;
		private double mTimestampDelta;
		/// <summary>
		/// These flags tell an unset delta apart from a real zero.
		/// </summary>
		private bool mHaveClockDelta = false;
		private bool mHaveTimestampDelta = false;
		#endregion


	}
}
