using System;

namespace SymeZa.AirTunes
{
	/// <summary>
	/// Makes the players that put audio out on this computer's audio device.
	/// </summary>
	public interface ISyncedAudioPlayerFactory
	{
		ISyncedAudioPlayer CreateSyncedAudioPlayer(ICloseSignaler closeSignaler);
	}

	/// <summary>
	/// Plays 16-bit stereo 44.1 kHz audio at given times. Audio given to Play with a time of
	/// seconds sounds when RtpTiming.Now reaches seconds minus TimeAdjustment.
	/// </summary>
	public interface ISyncedAudioPlayer
	{
		/// <summary>
		/// Between 0 (silent) and 1 (as given).
		/// </summary>
		float PlaybackVolume { get; set; }

		double TimeAdjustment { get; set; }

		/// <summary>
		/// Starts the player's thread; audio is taken but not played until StartPlay.
		/// </summary>
		void Run();

		void StartPlay();

		void StopPlay();

		/// <summary>
		/// Ends the thread that Run started.
		/// </summary>
		void Stop();

		/// <summary>
		/// Drops everything queued and forgets the playing state.
		/// </summary>
		void Reset();

		/// <summary>
		/// Drops the audio queued and not yet played.
		/// </summary>
		void Flush();

		void Play(byte[] pcm16LE, double seconds);
	}
}
