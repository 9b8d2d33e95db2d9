using System;
using SymeZa.AirTunes.Client;
using SymeZa.AirTunes.Client.Rtp;
using System.Net.Sockets;
using SymeZa.AirTunes.Server.IPNetworking;
using System.Net;
using System.Threading;

namespace SymeZa.AirTunes.Server.Rtp
{
	/// <summary>
	/// Sends a timing request each second and folds the replies into a smoothed clock offset to the
	/// remote device.
	/// </summary>
	class RtpTimingConnection : RtpConnection
	{
		public RtpTimingConnection( SyncCloseSignaler closeSignaler, IPEndPoint remoteAddress )
			: base( closeSignaler )
		{
			mCloseSignaler = closeSignaler;
			// Connecting fixes the destination for Send and limits received datagrams to that
			// peer.
			mUdpClient.Connect( remoteAddress );
		}

		protected override void HandlePacket( RtpHeader header, byte[] packetData )
		{
			TimingPacket timingPacket = TimingPacket.PacketFromData( header, packetData );

			if ( timingPacket == null )
			{
				Logger.Write( "Received timing packet with invalid data" );
				return;
			}

			TimeSpan refTime = timingPacket.ReferenceTime.Time;
			// Make sure it's more recent
			if ( refTime > mLastTimeReceived )
			{
				TimeSpan localRefTime = RtpTiming.Now;
				TimeSpan remoteReceivedTime = timingPacket.ReceivedTime.Time;
				TimeSpan remoteSentTime = timingPacket.SentTime.Time;

				double remoteTime = ( remoteReceivedTime.TotalSeconds + remoteSentTime.TotalSeconds ) / 2.0;


				// Midpoints assume equal delay each way. Example: sent at 10.0, reply at 10.2,
				// remote received 15.09 and sent 15.11, giving 15.10 − 10.10 = 5.0.
				double localTime = ( localRefTime.TotalSeconds + refTime.TotalSeconds ) / 2.0;
				double timeDelta = remoteTime - localTime;

				// NaN means no sample yet, so the first one is taken as is.
				if ( double.IsNaN( mClockDelta ) )
				{
					mClockDelta = timeDelta;
				}
				else
				{

					// Moving average with weight 0.2: old 5.0 and new 5.5 give 5.1.
					mClockDelta = mClockDelta * ( 1.0 - kNewTimingWeight ) + timeDelta * kNewTimingWeight;
				}

				Logger.Write( "Received time {1}.. delta now {0}", mClockDelta, remoteTime );

				// Report
				OnTimingDeltaChanged( mClockDelta );

				mLastTimeReceived = refTime;
			}
			else
			{
				Logger.Write( "Skipping timing packet as refTime({0}) <= last({1})", refTime, mLastTimeReceived );
			}
		}

		protected override bool AcceptsPayloadType( byte payloadType )
		{
			return payloadType == kRTPTimingPayloadRecvType;
		}

		protected override int PreferredPort
		{
			get
			{
				return 6002;
			}
		}

		public override void Run()
		{
			base.Run();
			// This thread sends requests; the one started by base.Run receives the replies.
			ThreadStart run = new ThreadStart( RunThread );

			Thread t = new Thread( run );
			t.Start();

		}

		/// <summary>
		/// The send loop ends only when the shared signaler reports closed; base.Stop then waits
		/// for the receive thread.
		/// </summary>
		public override void Stop()
		{
			// Wait for the thread to signal completion before stopping
			mStopEvent.WaitOne();

			base.Stop();
		}

		private void RunThread()
		{
			bool more = true;
			// seq wraps to 0 after 65535 in the default unchecked context.
			ushort seq = 0;

			RtpHeader header = new RtpHeader();
			// Requests go out as type 82; only type 83 replies are accepted.
			header.PayloadType = kRTPTimingPayloadSendType;
			header.Marker = true;
			Logger.Write( Logger.LogLevel.MassiveCrazyDebug, "Timing thread running" );
			while ( more )
			{
				// Yay! new sequence number
				header.SequenceNumber = seq++;

				// Make a timefield
				RtpTimeField timeField = new RtpTimeField( RtpTiming.Now );

				// Timefields have reference to localtime
				TimingPacket timingPacket = new TimingPacket( header, timeField );

				// Write it but don't wait
				byte[] data = timingPacket.PacketData;

				int sent = mUdpClient.Send( data, data.Length );
				if ( sent != data.Length )
				{
					Logger.Write( "Timing packet didn't send packets correctly {0} vs {1}", data.Length, sent );
				}


				// Break out after timeout
				try
				{
					// Waits up to one second between requests; a close signal ends the loop.
					this.mCloseSignaler.WaitForTimeout( 1 * 1000 );
				}
				catch ( SyncClosedException )
				{
					more = false;
				}
			}

			// Signal completion
			mStopEvent.Set();

		}

		/// <summary>
		/// Disposes the stop event of the timing thread, then the base connection.
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				// Only this class's stop event; the base disposes its own.
				this.mStopEvent.Dispose();
			}

			base.Dispose( disposing );
		}

		public event TimingDeltaEventHandler TimingDeltaChanged;

		/// <summary>
		/// Local reference time of the most recent timing packet
		/// </summary>
		private TimeSpan mLastTimeReceived = TimeSpan.MinValue;

		/// <summary>
		/// The delta between us (A) and the receiver (B).
		/// (A + delta) == B
		/// </summary>
		private double mClockDelta = double.NaN;

		/// <summary>
		/// Find out when this thread has stopped
		/// </summary>
		private EventWaitHandle mStopEvent = new EventWaitHandle( false, EventResetMode.ManualReset );

		protected virtual void OnTimingDeltaChanged( double delta )
		{
			if ( TimingDeltaChanged != null )
			{
				TimingDeltaChanged( this, delta );
			}
		}

		private SyncCloseSignaler mCloseSignaler;

		private const byte kRTPTimingPayloadSendType = 82;
		private const byte kRTPTimingPayloadRecvType = 83;
		private const double kNewTimingWeight = .20;
	}
}
