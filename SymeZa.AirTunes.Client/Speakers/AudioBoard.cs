using System;

namespace SymeZa.AirTunes.Client.Speakers
{
	/// <summary>
	/// The sender's audio path: captured 16-bit stereo PCM goes through the effects stage and on
	/// to the speaker audio processor.
	/// </summary>
	public class AudioBoard
	{
		/// <summary>
		/// Flags for the speaker audio processor: with either set, the speakers get silence in
		/// place of the audio.
		/// </summary>
		[Flags]
		public enum UpdateType : uint
		{
			MuteAirtunesVolume01 = 1,
			MuteAirtunesAudio = 2
		}

		// The processor keeps one buffer per source process; captured system audio is one source.
		private const uint kCaptureProcessID = 0;

		private Converter<byte[], short[]> mEffects;

		public AudioBoard(Converter<byte[], short[]> effects)
		{
			mEffects = effects;
		}

		internal SpeakerAudioProcessor Processor { get; set; }

		/// <summary>
		/// Takes captured interleaved little-endian 16-bit stereo samples.
		/// </summary>
		public void ProcessCapturedAudio(byte[] pcm)
		{
			SpeakerAudioProcessor processor = Processor;
			if (processor != null)
			{
				processor.ProcessAudioBuffer(mEffects(pcm), kCaptureProcessID);
			}
		}
	}
}
