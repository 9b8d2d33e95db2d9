using System;
using System.Collections.Generic;
using System.Threading;
using SymeZa.AirTunes.Client;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtp.Audio
{
	/// <summary>
	/// The jitter buffer: holds received packets in timestamp order and hands each to the audio
	/// player shortly before its time, with silence in place of a packet that has not come by then.
	/// A packet with timestamp t sounds at t / 44100 - PlaybackTimeDelta + Latency on RtpTiming.Now.
	/// </summary>
	class RtpAudioPacketPlayer
	{
		/// <summary>
		/// Seconds of buffering this receiver adds; reported to the sender as Audio-Latency.
		/// </summary>
		public const double Latency = 0.25;

		private const int kSampleRate = 44100;
		private const int kBytesPerFrame = 4;
		// How far ahead of its time a packet goes to the player.
		private const double kLeadSeconds = 0.1;

		private ISyncedAudioPlayer mPlayer;
		private SyncCloseSignaler mCloseSignaler;
		private int mFramesPerPacket;
		private SortedDictionary<ulong, RtpAudioPacket> mPackets = new SortedDictionary<ulong, RtpAudioPacket>();
		private RtpTimestampFixer mTimestampFixer = new RtpTimestampFixer();
		private bool mHaveSequenceNumber;
		private ushort mHighestSequenceNumber;
		private ulong? mNextTimestamp;
		private double mPlaybackTimeDelta;
		private bool mCanPlay;
		private Thread mThread;

		public RtpAudioPacketPlayer( ISyncedAudioPlayerFactory audioPlayerFactory, SyncCloseSignaler closeSignaler, int framesPerPacket )
		{
			mCloseSignaler = closeSignaler;
			mFramesPerPacket = framesPerPacket;
			mPlayer = audioPlayerFactory.CreateSyncedAudioPlayer( closeSignaler );
		}

		public float PlaybackVolume
		{
			get { return mPlayer.PlaybackVolume; }
			set { mPlayer.PlaybackVolume = value; }
		}

		/// <summary>
		/// Sender-clock offset plus timestamp offset, in seconds: see the class summary.
		/// </summary>
		public double PlaybackTimeDelta
		{
			get { return mPlaybackTimeDelta; }
			set
			{
				lock ( mPackets )
				{
					mPlaybackTimeDelta = value;
					mPlayer.TimeAdjustment = value - Latency;
				}
			}
		}

		/// <summary>
		/// True for the first packet and for any packet past the highest sequence number so far.
		/// </summary>
		public bool IsNewPacket( RtpAudioPacket packet )
		{
			lock ( mPackets )
			{
				return !mHaveSequenceNumber || RtpTimestampFixer.SeqNumGT( packet.SequenceNumber, mHighestSequenceNumber );
			}
		}

		/// <summary>
		/// The packets skipped between the highest sequence number so far and this new one; null
		/// when none were.
		/// </summary>
		public RtpResendRange MissingRangeForNewPacket( RtpAudioPacket packet )
		{
			lock ( mPackets )
			{
				if ( !mHaveSequenceNumber )
				{
					return null;
				}
				ushort first = (ushort)( mHighestSequenceNumber + 1 );
				ushort count = (ushort)( packet.SequenceNumber - first );
				return count == 0 ? null : new RtpResendRange( first, count );
			}
		}

		public void AddPacket( RtpAudioPacket packet )
		{
			lock ( mPackets )
			{
				if ( !mHaveSequenceNumber || RtpTimestampFixer.SeqNumGT( packet.SequenceNumber, mHighestSequenceNumber ) )
				{
					mHighestSequenceNumber = packet.SequenceNumber;
					mHaveSequenceNumber = true;
				}

				ulong timestamp = mTimestampFixer.FullTimestampForTimestamp( packet.Timestamp );
				// A packet whose time has already been played, or filled with silence, is late.
				if ( mNextTimestamp.HasValue && timestamp < mNextTimestamp.Value )
				{
					Logger.Write( "Dropping late audio packet {0}", packet.SequenceNumber );
					return;
				}
				mPackets[timestamp] = packet;
			}
		}

		/// <summary>
		/// Called once both clock offsets are known; packets go to the player from then on.
		/// </summary>
		public void CanStartPlaying()
		{
			lock ( mPackets )
			{
				if ( !mCanPlay )
				{
					mCanPlay = true;
					mPlayer.StartPlay();
				}
			}
		}

		public void Run()
		{
			mPlayer.Run();
			mThread = new Thread( RunThread );
			mThread.IsBackground = true;
			mThread.Start();
		}

		public void StopPlay()
		{
			mPlayer.StopPlay();
		}

		/// <summary>
		/// Waits for the play thread, which ends when the close signaler closes, then stops the
		/// player.
		/// </summary>
		public void Stop()
		{
			if ( mThread != null )
			{
				mThread.Join();
			}
			mPlayer.Stop();
		}

		public void Flush()
		{
			lock ( mPackets )
			{
				mPackets.Clear();
				mNextTimestamp = null;
				mPlayer.Flush();
			}
		}

		public void ResetAudioPlayer( ISyncedAudioPlayerFactory factory, SyncCloseSignaler closeSignaler )
		{
			lock ( mPackets )
			{
				float volume = mPlayer.PlaybackVolume;
				mPlayer.StopPlay();
				mPlayer.Reset();
				mPlayer = factory.CreateSyncedAudioPlayer( closeSignaler );
				mPlayer.PlaybackVolume = volume;
				mPlayer.TimeAdjustment = mPlaybackTimeDelta - Latency;
				mPlayer.Run();
				if ( mCanPlay )
				{
					mPlayer.StartPlay();
				}
			}
		}

		private void RunThread()
		{
			try
			{
				while ( true )
				{
					lock ( mPackets )
					{
						if ( mCanPlay )
						{
							PlayDuePackets();
						}
					}
					mCloseSignaler.WaitForTimeout( 5 );
				}
			}
			catch ( SyncClosedException )
			{
			}
		}

		private void PlayDuePackets()
		{
			double now = RtpTiming.Now.TotalSeconds;
			while ( mPackets.Count > 0 )
			{
				KeyValuePair<ulong, RtpAudioPacket> first = FirstPacket();
				if ( !mNextTimestamp.HasValue )
				{
					mNextTimestamp = first.Key;
				}

				ulong next = mNextTimestamp.Value;
				double playTime = next / (double) kSampleRate - mPlaybackTimeDelta + Latency;
				if ( playTime - now > kLeadSeconds )
				{
					return;
				}

				if ( first.Key == next )
				{
					mPackets.Remove( next );
					mPlayer.Play( first.Value.Pcm, next / (double) kSampleRate );
					mNextTimestamp = next + (ulong)( first.Value.Pcm.Length / kBytesPerFrame );
				}
				else
				{
					// The packet due now is missing: silence up to the next one held.
					int frames = (int)Math.Min( (ulong)mFramesPerPacket, first.Key - next );
					mPlayer.Play( new byte[frames * kBytesPerFrame], next / (double) kSampleRate );
					mNextTimestamp = next + (ulong)frames;
				}
			}
		}

		private KeyValuePair<ulong, RtpAudioPacket> FirstPacket()
		{
			foreach ( KeyValuePair<ulong, RtpAudioPacket> packet in mPackets )
			{
				return packet;
			}
			throw new InvalidOperationException( "No packets held" );
		}
	}

	delegate void ReceivedNewSequenceNumberEventHandler( RtpAudioConnection sender, ushort seqNum, RtpResendRange missingSequenceRange );

	delegate void ReceivedOldSequenceNumberEventHandler( RtpAudioConnection sender, ushort seqNum );

	/// <summary>
	/// Count packets from First on.
	/// </summary>
	class RtpResendRange
	{
		public RtpResendRange( ushort first, ushort count )
		{
			First = first;
			Count = count;
		}

		public ushort First { get; private set; }

		public ushort Count { get; private set; }
	}
}
