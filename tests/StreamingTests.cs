/*
 * Drives the sender's speaker model against a receiver Server started in the same process, and
 * checks what comes out on the receiver side: the samples written to its WAV file, the title,
 * artist, album and image, the playback volume and the stop event. Receiver-side values are
 * captured by event handlers on the server's threads, and the test thread reads them only by
 * polling with TestReceiver.WaitFor. The second test covers the password prompt, including a wrong
 * answer, giving up and a muted connect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using SymeZa.AirTunes.Client.Speakers;
using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.Stubs;
using Xunit;

namespace SymeZa.Tests
{
	/// <summary>
	/// The sender's speaker model against the receiver program's Server, both in this process.
	/// </summary>
	public class StreamingTests
	{
		/// <summary>
		/// Starts a receiver and waits for the sender's cabinet to list it.
		/// </summary>
		static Speaker FindReceiver(Server server, SpeakerCabinet cabinet)
		{
			// The receiver is matched by the speaker name in its settings; if several cabinet
			// entries share it, the last one visited wins.
			string name = AirTunes.Server.Properties.Settings.Default.SpeakerName;
			Speaker found = null;
			// Polls every 20 ms for up to 5 seconds, so a receiver that is never listed fails the
			// test instead of returning null.
			Assert.True(TestReceiver.WaitFor(() =>
			{
				cabinet.ForEach(s => { if (s.Name == name) found = s; });
				return found != null;
			}, 5));
			return found;
		}

		[Fact]
		public void RemoteSpeakerStreamsAudioVolumeAndMetadata()
		{
			string wav = Path.GetTempFileName();
			Server server = TestReceiver.Start(wav, "");
			Connection session = null;
			Dictionary<string, string> metadata = null;
			Image art = null;
			bool stopped = false;
			// The handlers are attached only when the receiver accepts a connection, so session
			// stays null until the speaker connects.
			server.ConnectionAdded += (s, e) =>
			{
				session = e.Connection;
				session.MetadataChanged += (o, m) => metadata = m.Metadata;
				session.MetadataImageChanged += (o, m) => art = m.Image;
				session.DidStop += (o, m) => stopped = true;
			};

			TestMetadata track = new TestMetadata { Image = new Bitmap(4, 4) };
			// The sender's own local output goes to a separate temporary WAV file, not to the
			// receiver's file at wav.
			SpeakerCabinet cabinet = new SpeakerCabinet(new WavFileAudioPlayerFactory(Path.GetTempFileName()), track, 128);
			cabinet.Start();
			// Each test's processor starts its timestamps anew.
			cabinet.Reset();
			// The converter copies raw bytes, so each byte pair becomes one 16-bit sample: a
			// 17640-byte chunk becomes 8820 shorts.
			AudioBoard board = new AudioBoard(pcm => { short[] s = new short[pcm.Length / 2]; Buffer.BlockCopy(pcm, 0, s, 0, pcm.Length); return s; });
			SpeakerAudioProcessor processor = new SpeakerAudioProcessor(cabinet, 0, board);
			// The board and the processor refer to each other, so the back link can only be set
			// after both exist.
			board.Processor = processor;
			try
			{
				Speaker speaker = FindReceiver(server, cabinet);
				speaker.Connect();
				Assert.True(TestReceiver.WaitFor(() => speaker.State == SpeakerState.Connected, 10));

				short[] signal = AlacTests.TestSignal(44100 * 2);
				// In real time, as capture delivers it: a tenth of a second at a time.
				for (int offset = 0; offset < signal.Length; offset += 8820)
				{
					// Each full chunk is 8820 samples, or 17640 bytes, which gives 10 chunks for
					// the 88200 samples; Math.Min shortens a final partial chunk.
					byte[] pcm = new byte[Math.Min(8820, signal.Length - offset) * 2];
					Buffer.BlockCopy(signal, offset * 2, pcm, 0, pcm.Length);
					board.ProcessCapturedAudio(pcm);
					System.Threading.Thread.Sleep(100);
				}
				// Only the first signal.Length samples are compared, so samples the receiver
				// writes beyond the signal do not fail the test.
				Assert.True(TestReceiver.WaitFor(() => TestReceiver.ReadWav(wav).Length >= signal.Length, 15));
				Assert.Equal(signal, TestReceiver.ReadWav(wav).Take(signal.Length).ToArray());

				Assert.True(TestReceiver.WaitFor(() => metadata != null && art != null, 5));
				Assert.Equal("Song", metadata["title"]);
				Assert.Equal("Singer", metadata["artist"]);
				Assert.Equal("Record", metadata["album"]);
				Assert.Equal(4, art.Width);

				speaker.Volume = 0.5f;
				// The volume is checked within 0.001 rather than for exact equality.
				Assert.True(TestReceiver.WaitFor(() => Math.Abs(session.PlaybackVolume - 0.5f) < 0.001f, 5));

				speaker.Disconnect();
				Assert.True(TestReceiver.WaitFor(() => stopped && speaker.State == SpeakerState.Disconnected, 5));
			}
			finally
			{
				processor.Stop();
				cabinet.Stop();
				server.Stop();
			}
		}

		[Fact]
		public void PasswordIsAskedForAndCheckedOnConnect()
		{
			Server server = TestReceiver.Start(Path.GetTempFileName(), "secret");
			Connection session = null;
			server.ConnectionAdded += (s, e) => session = e.Connection;
			SpeakerCabinet cabinet = new SpeakerCabinet(new WavFileAudioPlayerFactory(Path.GetTempFileName()), new TestMetadata(), 128);
			cabinet.Start();
			try
			{
				Speaker speaker = FindReceiver(server, cabinet);
				Assert.Equal(SpeakerAuthorizationType.Password, speaker.AuthorizationType);

				// A wrong password is asked again; giving up leaves the speaker disconnected.
				Queue<string> answers = new Queue<string>(new[] { "wrong", null });
				// Each request takes the next answer, and a request after the queue is empty would
				// throw, so the number of prompts is bounded by the queue.
				EventHandler<SpeakerRequestsPasswordEventArgs> ask = (s, e) => e.Password = answers.Dequeue();
				speaker.SpeakerRequestsPassword += ask;
				speaker.Connect();
				Assert.True(TestReceiver.WaitFor(() => answers.Count == 0 && speaker.State == SpeakerState.Disconnected, 10));

				// A muted speaker connects at volume 0.
				answers = new Queue<string>(new[] { "wrong", "secret" });
				speaker.Muted = true;
				speaker.Connect();
				Assert.True(TestReceiver.WaitFor(() => speaker.State == SpeakerState.Connected, 10));
				// An empty queue shows that exactly two prompts were needed: one wrong answer,
				// then the right one.
				Assert.Empty(answers);
				Assert.True(TestReceiver.WaitFor(() => session.PlaybackVolume == 0, 5));
				speaker.DisconnectNow();
			}
			finally
			{
				cabinet.Stop();
				server.Stop();
			}
		}
	}
}
