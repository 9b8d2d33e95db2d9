using System;
using System.Collections.Generic;
using System.Drawing;

using SymeZa.AirTunes.Client.Rtp;
using SymeZa.AirTunes.Client.IPNetworking;

namespace SymeZa.AirTunes.Client.Speakers
{
	/// <summary>
	/// Speaker object for locally played audio
	/// </summary>
	/// <remarks>By reusing speaker architecture to handle locally played audio, we
	/// can obtain the benefits of continuous audio without the complexity of separate
	/// speaker and speaker group code.  Also note that since LocalSpeaker uses the
	/// Speaker class directly (rather than one of its subclasses) it will be ignored
	/// by code which is looking only for Airport Speakers of AirTunes Speakers.</remarks>
	class LocalSpeaker : Speaker
	{
		/// <summary>
		/// Set only through SetState so that every change also raises OnSpeakerStateDidChange.
		/// </summary>
		private SpeakerState mState;
		private ISyncedAudioPlayer mAudioPlayer = null;
		private TimeSpan mBuffering;
		private SyncCloseSignaler mAudioPlayerCloseSignaler;

		private bool mPlaying = false;
		/// <summary>
		/// Stays false until SetNowPlayingTimestamp has given the player a time adjustment, so
		/// ProcessAudio never starts playback before that.
		/// </summary>
		private bool mCanPlay = false;

		/// <summary>
		/// Constructor which returns a LocalSpeaker object that plays local audio using
		/// an audio player created by the given factory.
		/// </summary>
		public LocalSpeaker(ISyncedAudioPlayerFactory audioPlayerFactory, TimeSpan buffering)
		{
			// One signaler lives for the whole speaker and is handed to every player the factory
			// creates, including players made in ResetAudioPlayer.
			mAudioPlayerCloseSignaler = SyncCloseSignaler.NewSignaler();
			mBuffering = buffering;

			// If the factory fails, the player stays null and every method below that needs it
			// does nothing.
			try
			{
				mAudioPlayer = audioPlayerFactory.CreateSyncedAudioPlayer(mAudioPlayerCloseSignaler);
			}
			catch (SyncedAudioPlayerException)
			{
				mAudioPlayer = null;
			}
			
			if (mAudioPlayer != null)
			{
				// always connect at max volume
				mAudioPlayer.PlaybackVolume = 1.0f;
			}
		}

		/// <summary>
		/// Return Speaker name
		/// </summary>
		/// <value>Name of this local speaker, always "Computer"</value>
		/// <remarks>This name is the same for all LocalSpeaker objects and
		/// is not really used except for diagnostic purposes</remarks>
		public override string Name
		{
			get { return "Computer"; }
		}

		/// <summary>
		/// Return Speaker icon
		/// </summary>
		public override Image Icon
		{
			get { return SpeakerIconManager.Instance.LocalSpeakerIcon; }
		}

		/// <summary>
		/// Return Speaker unique MAC address
		/// </summary>
		/// <value>MAC address of this local speaker, always "com.symeza.airfoil.LocalSpeaker"</value>
		/// <remarks>This MAC address is the same for all LocalSpeaker objects and
		/// is not really used except for preventing fade on it</remarks>
		public override string MacAddress
		{
			get { return "com.symeza.airfoil.LocalSpeaker"; }
		}

		/// <summary>
		/// Return the speaker type of this speaker
		/// </summary>
		/// <value>SpeakerType.Local - Local speakers play to the computer's sound hardware</value>
		public override SpeakerType SpeakerType
		{
			get { return SpeakerType.Local; }
		}

		/// <summary>
		/// Return current state of local speaker
		/// </summary>
		public override SpeakerState State
		{
			get { return mState; }
		}

		/// <summary>
		/// Return authorization required
		/// </summary>
		public override SpeakerAuthorizationType AuthorizationType
		{
			get { return SpeakerAuthorizationType.None; }
		}

		/// <summary>
		/// Return output type
		/// </summary>
		public override SpeakerOutputType OutputType
		{
			get { return SpeakerOutputType.Unknown; }
		}

		/// <summary>
		/// Start local audio playback
		/// </summary>
		/// <remarks>This method prepares the speaker to start receiving audio</remarks>
		public override void Connect()
		{
			Connect(null);
		}

		/// <summary>
		/// Start local audio playback
		/// </summary>
		/// <param name="password">Not used by this speaker</param>
		/// <remarks>This method prepares the speaker to start receiving audio</remarks>
		public override void Connect(string password)
		{
			if (mAudioPlayer == null)
			{
				return;
			}

            // The state is set before Run so listeners see WaitingForConnect while the player
            // starts.
            SetState(SpeakerState.WaitingForConnect);

			// start player but pause it for the moment
			mAudioPlayer.Run();

			SetState(SpeakerState.Connected);

			// Need to do it this way rather than in the base class since we don't do any networking
			//	(and don't really want too in this instance)
			ControlConnection.SharedListener().AddLocal(this);
		}

		/// <summary>
		/// Stop local audio playback
		/// </summary>
		/// <remarks>This method prevents the speaker from receiving audio</remarks>
		public override void Disconnect()
		{
			DisconnectNow();
        }

		/// <summary>
		/// Stop local audio playback immediately flushing the playback buffer
		/// </summary>
		/// <remarks>This method prevents the speaker from receiving audio</remarks>
		public override void DisconnectNow()
		{
			// Only a connecting or connected speaker is torn down, so a second call, or the call
			// from Dispose after a disconnect, does nothing.
			if (mState != SpeakerState.Connected && mState != SpeakerState.WaitingForConnect)
			{
				return;
			}

			// Need to do it this way rather than in the base class since we don't do any networking
			//	(and don't really want too in this instance)
			ControlConnection.SharedListener().RemoveLocal(this);

			SetState(SpeakerState.WaitingForDisconnect);

			// A failed player reset leaves no player; the speaker is still disconnected.
			mAudioPlayer?.StopPlay();

			mPlaying = false;

			// Signal and wait for the shutdown then reset
			mAudioPlayerCloseSignaler.SignalClose();
			// The close signal is raised before Stop so the player's shutdown can see it, and it
			// is cleared afterwards so the same signaler can serve the next Connect.
			mAudioPlayer?.Stop();
			mAudioPlayerCloseSignaler.Reset();

			SetState(SpeakerState.Disconnected);

			// Cleared so that after a reconnect, playback waits again for a fresh now-playing
			// timestamp.
			mCanPlay = false;
		}

		/// <summary>
		/// Used after plugin changes to reset audio player for this speaker
		/// </summary>
		/// <param name="playerFactory">The audio player factory to instantiate the player</param>
		/// <remarks>This method resets the audio player (not needed for extra airport speakers)</remarks>
		public override void ResetAudioPlayer(ISyncedAudioPlayerFactory playerFactory)
		{
			// if we're off, don't bother
			if (mState != SpeakerState.Connected && mState != SpeakerState.WaitingForConnect)
			{
				return;
			}

			if (mAudioPlayer == null)
			{
				return;
			}

			// stop and reinit
			mAudioPlayer.StopPlay();
			mAudioPlayer.Reset();

			try
			{
				// The new player gets the same close signaler, so DisconnectNow can still shut it
				// down.
				mAudioPlayer = playerFactory.CreateSyncedAudioPlayer(mAudioPlayerCloseSignaler);

				// start player
				mAudioPlayer.Run();
				mAudioPlayer.StartPlay();
			}
			catch (SyncedAudioPlayerException)
			{
				// The old player was already reset, so after a failure the speaker has no player
				// and goes quiet until a later reset succeeds.
				mAudioPlayer = null;
			}
		}

		/// <summary>
		/// Gets or sets the playback volume, between 0 and 1
		/// </summary>
		/// <value>Sets the speaker's volume (between 0.0f and 1.0f)</value>
		public override float Volume
		{
			get
			{
				if (mAudioPlayer != null)
				{
					return mAudioPlayer.PlaybackVolume;
				}
				else
				{
					// With no player, the volume reads as 0 and writes are dropped.
					return 0;
				}
			}
			set
			{
				if (mAudioPlayer != null)
				{
					mAudioPlayer.PlaybackVolume = value;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the speaker is muted.
		/// </summary>
		/// <value>Sets the speaker's mute state to value (true for muted, false for un-muted)</value>
		public override bool Muted
		{
			get;
			set;
		}

		/// <summary>
		/// Flushes the local audio player
		/// </summary>
		public override void Flush()
		{
			Logger.Write("Flushing local audio player");

			// not sure if this is necessary, but there is no harm is doing again
			if (mAudioPlayer != null)
			{
				mAudioPlayer.Flush();
			}
		}

		internal override void ProcessAudio(short[] data, IList<RtpPacket> packetList, ulong timestamp, ushort seqNum)
		{
			// Not really used, since that what player thread will do, but does change state
			if (mState != SpeakerState.Connected)
			{
				return;
			}

			// if we don't have a player, don't do anything (this will make us a bit choppy, but we can't do anything about it
			if (mAudioPlayer == null)
			{
				return;
			}

			// Each 16-bit sample is split low byte first, so 0x1234 becomes 0x34, 0x12.
			byte[] pcm = new byte[data.Length * 2];
			for (var i = 0; i < data.Length; i++)
			{
				pcm[i * 2] = (byte)(data[i] & 0x00ff);
				pcm[i * 2 + 1] = (byte)(data[i] >> 8 & 0x00ff);
			}

			// The RTP timestamp counts samples at 44100 per second, so 88200 maps to 2.0 seconds.
			mAudioPlayer.Play(pcm, (double)timestamp / 44100f);

			// This is true only when the sample count is odd, since two samples make 4 bytes.
			if (pcm.Length % 4 != 0)
			{
				Logger.Write("OH NO DATA NOT BLOCK ALIGNED!");
			}

			// Playback starts on the first buffer that arrives after the time adjustment was set,
			// and only once per connection.
			if (!mPlaying && mCanPlay)
			{
				mAudioPlayer.StartPlay();
				mPlaying = true;
			}
		}
	
		private void SetState(SpeakerState state)
		{
			mState = state;
			OnSpeakerStateDidChange();
		}

		// This is the only way LocalSpeaker is different from any of the other
		// speaker objects.
		internal void SetNowPlayingTimestamp(ulong timestampNowPlaying, TimeSpan playerTime)
		{
			// seemingly, we get called when this isn't actually properly set up yet
			// this seems to be because we get a call from core to disable the speakers
			if (mAudioPlayer == null)
			{
				return;
			}

			// This is the same samples-to-seconds scale as ProcessAudio. For example, a timestamp
			// of 441000 is 10 seconds; with a player time of 7.5 s, the adjustment is 2.5 s.
			double rtpTimeNowPlaying = (double)timestampNowPlaying / 44100f;

			double infinityDiff = rtpTimeNowPlaying - playerTime.TotalSeconds;
			double timingDiff = 0.0f;

			// set the optimal time on the player
			mAudioPlayer.TimeAdjustment = infinityDiff - timingDiff;

			// this enables auto start if this is the first buffer we've received
			mCanPlay = true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				DisconnectNow();
			}
			base.Dispose(disposing);
		}
	}
}
