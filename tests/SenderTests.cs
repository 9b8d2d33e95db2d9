/*
 * Tests the sender's side in three parts. SpeakerCabinet lists a remote speaker announced over
 * Zeroconf and drops it when the announcement is withdrawn. The local speaker plays audio pushed
 * through an AudioBoard and a SpeakerAudioProcessor into a WAV file. An RTSP client connection
 * announces L16 to a fake speaker that takes it. TestMetadata gives the cabinet fixed metadata.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Mono.Zeroconf;
using SymeZa.AirTunes.Client.Rtp;
using SymeZa.AirTunes.Client.Speakers;
using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.Stubs;
using Xunit;

namespace SymeZa.Tests
{
	class TestMetadata : ISpeakerMetadataProvider
	{
		public string Title { get { return "Song"; } }
		public string Artist { get { return "Singer"; } }
		public string Album { get { return "Record"; } }
		public Image Image { get; set; }
		public event EventHandler MetadataDidUpdate;

		/// <summary>
		/// Raises MetadataDidUpdate so listeners reread the fixed values.
		/// </summary>
		public void Update()
		{
			MetadataDidUpdate?.Invoke(this, EventArgs.Empty);
		}
	}

	public class SenderTests
	{
		const uint kBrowse = 128;

		[Fact]
		public void CabinetListsAnnouncedSpeakersAndDropsThemWhenWithdrawn()
		{
			SpeakerCabinet cabinet = new SpeakerCabinet(new WavFileAudioPlayerFactory(Path.GetTempFileName()), new TestMetadata(), kBrowse);
			List<Speaker> added = new List<Speaker>(), removed = new List<Speaker>();
			cabinet.DidAddSpeaker += (s, e) => added.Add(e.Speaker);
			cabinet.DidRemoveSpeaker += (s, e) => removed.Add(e.Speaker);
			cabinet.Start();

			TxtRecord txt = new TxtRecord();
			txt.Add("tp", "UDP");
			// The cabinet splits the service name at '@' into the speaker's MacAddress and Name,
			// as the assertions below check.
			RegisterService service = new RegisterService { Name = "AA11BB22@Kitchen", RegType = "_raop._tcp", Port = 5000, TxtRecord = txt };
			service.Register();
			try
			{
				// Two additions are expected: the local speaker at index 0 and the announced one.
				Assert.True(TestReceiver.WaitFor(() => added.Count == 2, 5));
				Assert.Equal("Computer", cabinet.AllSpeakers[0].Name);
				Speaker remote = cabinet.AllSpeakers[1];
				Assert.Equal("Kitchen", remote.Name);
				Assert.Equal("AA11BB22", remote.MacAddress);
				Assert.Equal(SpeakerType.Remote, remote.SpeakerType);
			}
			finally
			{
				// Disposing the registration withdraws the service, after which exactly one
				// removal is expected.
				service.Dispose();
			}
			Assert.True(TestReceiver.WaitFor(() => removed.Count == 1, 5));
			Assert.Equal("Kitchen", removed[0].Name);
			// Only the local speaker remains.
			Assert.Single(cabinet.AllSpeakers);
			cabinet.Stop();
		}

		[Fact]
		public void LocalSpeakerPlaysTheProcessorsAudio()
		{
			string wav = Path.GetTempFileName();
			SpeakerCabinet cabinet = new SpeakerCabinet(new WavFileAudioPlayerFactory(wav), new TestMetadata(), 0);
			cabinet.Start();
			Speaker local = cabinet.AllSpeakers[0];
			local.Connect();
			Assert.Equal(SpeakerState.Connected, local.State);

			short[] signal = AlacTests.TestSignal(44100 * 2);
			// Each test's processor starts its timestamps anew.
			cabinet.Reset();
			// The board's delegate turns captured bytes back into shorts in machine order, so the
			// samples pass through unchanged.
			AudioBoard board = new AudioBoard(pcm => { short[] s = new short[pcm.Length / 2]; Buffer.BlockCopy(pcm, 0, s, 0, pcm.Length); return s; });
			SpeakerAudioProcessor processor = new SpeakerAudioProcessor(cabinet, 0, board);
			// Board and processor refer to each other, so the processor is set on the board after
			// both exist.
			board.Processor = processor;
			try
			{
				byte[] pcm = new byte[signal.Length * 2];
				Buffer.BlockCopy(signal, 0, pcm, 0, pcm.Length);
				board.ProcessCapturedAudio(pcm);
				Assert.True(TestReceiver.WaitFor(() => TestReceiver.ReadWav(wav).Length >= signal.Length, 10));
				// The local speaker plays the samples unaltered, so the file's first samples equal
				// the signal.
				Assert.Equal(signal, TestReceiver.ReadWav(wav).Take(signal.Length).ToArray());
			}
			finally
			{
				// The processor is stopped before the speaker disconnects and the cabinet stops.
				processor.Stop();
				local.DisconnectNow();
				cabinet.Stop();
			}
		}

		/// <summary>
		/// A speaker that takes L16 is announced L16 and sent the packets' samples big-endian.
		/// </summary>
		[Fact]
		public void L16SpeakerIsAnnouncedAndSentL16()
		{
			ulong timestamp = 0;
			// Four samples fit one packet. After the 12-byte header they are big-endian: 1 is 00
			// 01, -2 is FF FE, 0x1234 is 12 34 and -32768 is 80 00.
			RtpPacket packet = new AudioRtpPacketizer().PacketizeAudio(new short[] { 1, -2, 0x1234, -32768 }, ref timestamp, out ushort seqNum)[0];
			Assert.Equal(new byte[] { 0, 1, 0xFF, 0xFE, 0x12, 0x34, 0x80, 0 }, packet.UnencryptedAudioData.Skip(12));
			// The 12 header bytes match in both forms, so only the payload differs.
			Assert.Equal(packet.EncryptedAudioData.Take(12), packet.UnencryptedAudioData.Take(12));

			TcpListener speaker = new TcpListener(IPAddress.Loopback, 0);
			speaker.Start();
			Task<string> announce = Task.Run(() =>
			{
				using (TcpClient client = speaker.AcceptTcpClient())
				{
					byte[] request = new byte[4096];
					int length = 0;
					// The fake speaker reads until "44100/2" from the rtpmap line has arrived,
					// then answers 200 with CSeq 1.
					while (!Encoding.UTF8.GetString(request, 0, length).Contains("44100/2"))
						length += client.GetStream().Read(request, length, request.Length - length);
					byte[] reply = Encoding.UTF8.GetBytes("RTSP/1.0 200 OK\r\nCSeq: 1\r\n\r\n");
					client.GetStream().Write(reply, 0, reply.Length);
					return Encoding.UTF8.GetString(request, 0, length);
				}
			});
			var connection = new AirTunes.Client.Rtsp.Connection(new RemoteSpeakerPersonality { AudioFormat = RemoteSpeakerPersonality.AudioFormatPersonalityValue.L16AudioFormat });
			connection.RemoteAddress = (IPEndPoint)speaker.LocalEndpoint;
			connection.Connect(null);
			connection.RTSPAnnounce();
			Assert.Contains("a=rtpmap:96 L16/44100/2\r\n", announce.Result);
			// The L16 announce carries no fmtp attribute.
			Assert.DoesNotContain("fmtp", announce.Result);
			connection.Close();
			speaker.Stop();
		}
	}
}
