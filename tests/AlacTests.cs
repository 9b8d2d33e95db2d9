using System;
using SymeZa.AirTunes.Client.Alac;
using Xunit;

namespace SymeZa.Tests
{
	public class AlacTests
	{
		internal const int kFrames = 352;

		/// <summary>
		/// Interleaved stereo: a mix of tones with a stretch of near silence in the middle.
		/// </summary>
		internal static short[] TestSignal(int frames)
		{
			short[] samples = new short[frames * 2];
			for (int i = 0; i < frames; i++)
			{
				double t = i / 44100.0;
				if (i > frames / 3 && i < frames / 2)
				{
					// Near silence: residuals small enough for the coder's zero runs.
					samples[i * 2] = (short)(i % 7 == 0 ? 2 * Math.Sin(2 * Math.PI * 50 * t) : 0);
					continue;
				}
				samples[i * 2] = (short)(9000 * Math.Sin(2 * Math.PI * 440 * t) + 4000 * Math.Sin(2 * Math.PI * 1250 * t));
				samples[i * 2 + 1] = (short)(12000 * Math.Sin(2 * Math.PI * 660 * t) + 300 * Math.Cos(2 * Math.PI * 7000 * t));
			}
			return samples;
		}

		static short[] RoundTrip(Encoder encoder, short[] signal, int framesPerChunk)
		{
			short[] decoded = new short[signal.Length];
			using (mAlac.Alac decoder = new mAlac.Alac(16, 2, kFrames))
			{
				for (int offset = 0; offset < signal.Length; offset += framesPerChunk * 2)
				{
					short[] chunk = new short[Math.Min(framesPerChunk * 2, signal.Length - offset)];
					Array.Copy(signal, offset, chunk, 0, chunk.Length);
					byte[] pcm = decoder.DecodeFrame(encoder.EncodeFrame(chunk));
					Assert.Equal(chunk.Length * 2, pcm.Length);
					Buffer.BlockCopy(pcm, 0, decoded, offset * 2, pcm.Length);
				}
			}
			return decoded;
		}

		[Fact]
		public void CompressedFramesDecodeToTheInput()
		{
			// Twenty full frames, then a partial one.
			short[] signal = TestSignal(kFrames * 20 + 100);
			Encoder encoder = new Encoder(16, 2, 44100, Encoder.DefaultOptions, kFrames);
			Assert.Equal(signal, RoundTrip(encoder, signal, kFrames));
		}

		[Fact]
		public void UncompressedFrameDecodesToTheInput()
		{
			short[] signal = TestSignal(kFrames);
			Encoder encoder = new Encoder(16, 2, 44100, 0, kFrames);
			Assert.Equal(signal, RoundTrip(encoder, signal, kFrames));
		}

		/// <summary>
		/// Identical channels coded as mid and side, and a frame that the compressor cannot fit,
		/// which falls back to an uncompressed frame.
		/// </summary>
		[Fact]
		public void SideCodedAndIncompressibleFramesDecodeToTheInput()
		{
			short[] signal = TestSignal(kFrames);
			for (int i = 0; i < kFrames; i++)
				signal[i * 2 + 1] = signal[i * 2];
			Encoder encoder = new Encoder(16, 2, 44100, Encoder.DefaultOptions | Encoder.EncoderOptions.ALAC_FRAME_SMARTDEINTERLACE, kFrames);
			Assert.Equal(signal, RoundTrip(encoder, signal, kFrames));

			// A loud square wave at half the sample rate, every fourth frame noise.
			Random random = new Random(7);
			short[] noise = new short[kFrames * 2];
			for (int i = 0; i < noise.Length; i++)
				noise[i] = (short)(i / 2 % 4 == 0 ? random.Next(-10000, 10000) : i / 2 % 2 == 0 ? 10000 : -10000);
			Assert.Equal(noise, RoundTrip(new Encoder(16, 2, 44100, Encoder.DefaultOptions, kFrames), noise, kFrames));
		}
	}
}
