using System;
using System.Configuration;
using SymeZa.Airfoil.Modal.Effects;
using SymeZa.Airfoil.Stubs;
using SymeZa.AirTunes.Client.Speakers;
using SymeZa.AirTunes.Stubs;

namespace SymeZa.Airfoil.Modal
{
	/// <summary>
	/// Owns the speaker cabinet and the audio path that feeds it: capture, effects, audio board
	/// and speaker audio processor.
	/// </summary>
	class SpeakerController : IDisposable
	{
		// Cabinet flags: browse the network for speakers.
		private const uint kBrowseSpeakers = 128;

		private SpeakerCabinet mSpeakerCabinet;
		private AudioEffectsPatch mEffectsPatch;
		private SpeakerAudioProcessor mProcessor;
		private WavFileCapture mCapture;
		private NowPlaying mNowPlaying = new NowPlaying();

		public SpeakerController()
		{
			string output = ConfigurationManager.AppSettings["AudioOutputFile"] ?? "airfoil-computer.wav";
			mSpeakerCabinet = new SpeakerCabinet(new WavFileAudioPlayerFactory(output), mNowPlaying, kBrowseSpeakers);
			mEffectsPatch = new AudioEffectsPatch();
		}

		public SpeakerCabinet SpeakerCabinet
		{
			get { return mSpeakerCabinet; }
		}

		public AudioEffectsPatch EffectsPatch
		{
			get { return mEffectsPatch; }
		}

		/// <summary>
		/// Lists the speakers and starts audio flowing from capture to them.
		/// </summary>
		public void Start()
		{
			mSpeakerCabinet.Start();

			AudioBoard board = new AudioBoard(mEffectsPatch.ProcessAudio);
			mProcessor = new SpeakerAudioProcessor(mSpeakerCabinet, 0, board);
			board.Processor = mProcessor;

			mNowPlaying.Update(WavFileCapture.Title, WavFileCapture.Artist, WavFileCapture.Album, WavFileCapture.Art);
			mCapture = new WavFileCapture(board.ProcessCapturedAudio);
			mCapture.Start();
		}

		public void Dispose()
		{
			if (mCapture != null)
			{
				mCapture.Stop();
			}
			if (mProcessor != null)
			{
				mProcessor.Stop();
			}
			mSpeakerCabinet.Dispose();
		}
	}
}
