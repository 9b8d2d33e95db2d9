/*
 * Exercises the AirTunes receiver over loopback. The areas covered are an RTSP session method by
 * method, digest authentication, dropping an unnamed connection, the property-list writer and
 * reader, and a hand-built audio stream with one lost packet. Each test starts a server through
 * TestReceiver with a temporary file that ReadWav later reads back, plus a password. With an empty
 * password requests are answered directly; with "secret" they are challenged. Every test stops the
 * server in finally so its port is released even when an assertion fails. Server and connection
 * events are caught into locals by lambdas and polled with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SymeZa.AirTunes;
using SymeZa.AirTunes.Client.Rtp;
using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.Server.PList;
using Xunit;

namespace SymeZa.Tests
{
	public class ReceiverTests
	{
		/// <summary>
		/// Serializes a dictionary of title, artist and album with PLWriter as UTF-8 text, the body
		/// the metadata method takes.
		/// </summary>
		static string Plist(string title)
		{
			PLDictionary dict = new PLDictionary();
			dict.Add("title", new PLString(title));
			dict.Add("artist", new PLString("Artist"));
			dict.Add("album", new PLString("Album"));
			return Encoding.UTF8.GetString(new PLWriter().Write(dict));
		}

		[Fact]
		public void SessionAnswersEachMethodAndReportsToItsEvents()
		{
			Server server = TestReceiver.Start(Path.GetTempFileName(), "");
			Connection connection = null;
			server.ConnectionAdded += (s, e) => connection = e.Connection;
			Dictionary<string, string> metadata = null;
			Image art = null;
			bool stopped = false;
			try
			{
				using (RtspTestClient client = new RtspTestClient(server.Port))
				{
					Assert.Equal(200, client.Send("OPTIONS"));
					Assert.Contains("SET_PARAMETER", client.Headers["Public"]);
					Assert.Equal("1", client.Headers["CSeq"]);
					// The connection exists only after the first request arrives, so its handlers
					// are attached after OPTIONS and must wait for ConnectionAdded.
					Assert.True(TestReceiver.WaitFor(() => connection != null, 5));
					connection.MetadataChanged += (s, e) => metadata = e.Metadata;
					connection.MetadataImageChanged += (s, e) => art = e.Image;
					connection.DidStop += (s, e) => stopped = true;

					// The fmtp line gives the ALAC parameters, including 352 frames per packet,
					// 16-bit samples, 2 channels and 44100 Hz. The Client-computer-name header
					// becomes the connection's readable peer name.
					Assert.Equal(200, client.Send("ANNOUNCE", new Dictionary<string, string> { { "Client-computer-name", "Kitchen PC" } },
						"v=0\r\nm=audio 0 RTP/AVP 96\r\na=fmtp:96 352 0 16 40 10 14 2 255 0 0 44100\r\n"));
					Assert.Equal("Kitchen PC", connection.HumanReadablePeerName);

					Assert.Equal(200, client.Send("SETUP", new Dictionary<string, string> { { "Transport", "RTP/AVP/UDP;unicast;control_port=6001;timing_port=6002" } }));
					// The reply names three receiver ports; the stream test parses this same
					// header to find where to send audio.
					Assert.Matches("server_port=\\d+;control_port=\\d+;timing_port=\\d+", client.Headers["Transport"]);
					// A transport without ports, with a port that is not a number, or none at all
					// is a protocol error.
					Assert.Equal(500, client.Send("SETUP", new Dictionary<string, string> { { "Transport", "RTP/AVP/UDP" } }));
					Assert.Equal(500, client.Send("SETUP", new Dictionary<string, string> { { "Transport", "control_port=x;timing_port=6002" } }));
					Assert.Equal(500, client.Send("SETUP"));

					Assert.Equal(200, client.Send("SET_PARAMETER", null, "volume: -15.000000\r\n"));
					// Volume -15 is expected to give a playback volume of 0.5, to three decimal
					// places.
					Assert.Equal(0.5f, connection.PlaybackVolume, 3);

					// The angle brackets and ampersand in the title must survive XML escaping on
					// the way in and on the way out.
					Assert.Equal(200, client.Send("X_RA_SET_PLIST_METADATA", null, Plist("Title <1> & 2")));
					Assert.Equal("Title <1> & 2", metadata["title"]);
					Assert.Equal("Album", metadata["album"]);
					// A key with no value is a malformed plist and is answered 500.
					Assert.Equal(500, client.Send("X_RA_SET_PLIST_METADATA", null, "<plist><dict><key>title</key></dict></plist>"));

					MemoryStream png = new MemoryStream();
					new Bitmap(3, 2).Save(png, ImageFormat.Png);
					Assert.Equal(200, client.Send("X_RA_SET_ALBUM_ART", null, png.ToArray()));
					// A width of 3 shows the PNG body was decoded into an image.
					Assert.Equal(3, art.Width);

					// GET_PARAMETER is answered 404.
					Assert.Equal(404, client.Send("GET_PARAMETER"));
					Assert.Equal(200, client.Send("FLUSH"));
					Assert.Equal(200, client.Send("TEARDOWN"));
				}
				// DidStop fires on another thread after TEARDOWN and the client's close, so it is
				// polled.
				Assert.True(TestReceiver.WaitFor(() => stopped, 5));
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void PasswordIsAskedWithDigestChallenge()
		{
			Server server = TestReceiver.Start(Path.GetTempFileName(), "secret");
			try
			{
				using (RtspTestClient client = new RtspTestClient(server.Port))
				{
					Assert.Equal(401, client.Send("OPTIONS"));
					// The challenge's realm and nonce are parsed out and reused in both responses
					// below.
					Dictionary<string, string> challenge = Digest.Parameters(client.Headers["WWW-Authenticate"]);
					Assert.StartsWith("Digest ", client.Headers["WWW-Authenticate"]);

					string wrong = Digest.Response("user", challenge["realm"], "guess", "OPTIONS", "*", challenge["nonce"], false);
					// A response computed from a wrong password is challenged again with 401.
					Assert.Equal(401, client.Send("OPTIONS", Authorization(challenge, "*", wrong)));

					// Upper-case hex is accepted as well as lower-case.
					string right = Digest.Response("user", challenge["realm"], "secret", "OPTIONS", "*", challenge["nonce"], false);
					Assert.Equal(200, client.Send("OPTIONS", Authorization(challenge, "*", right)));
					// Once authenticated, the session takes RECORD with no Authorization header.
					Assert.Equal(200, client.Send("RECORD"));
				}
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void SessionThatEndsUnnamedLeavesTheServer()
		{
			Server server = TestReceiver.Start(Path.GetTempFileName(), "");
			try
			{
				using (RtspTestClient client = new RtspTestClient(server.Port))
				{
					Assert.Equal(200, client.Send("OPTIONS"));
					// The open connection is listed while the client is connected. After the
					// client is disposed without ANNOUNCE having named it, the server drops it.
					Assert.Single(server.Connections);
				}
				Assert.True(TestReceiver.WaitFor(() => server.Connections.Length == 0, 5));
			}
			finally
			{
				server.Stop();
			}
		}

		/// <summary>
		/// Builds an Authorization header for user "user" from the challenge's realm and nonce.
		/// </summary>
		static Dictionary<string, string> Authorization(Dictionary<string, string> challenge, string uri, string response)
		{
			return new Dictionary<string, string> { { "Authorization", string.Format(
				"Digest username=\"user\", realm=\"{0}\", nonce=\"{1}\", uri=\"{2}\", response=\"{3}\"",
				challenge["realm"], challenge["nonce"], uri, response) } };
		}

		[Fact]
		public void PListWrittenIsReadBackUnchanged()
		{
			PLDictionary dict = new PLDictionary();
			dict.Add("text", new PLString("a < b & c"));
			dict.Add("count", new PLNumber(42));
			dict.Add("ratio", new PLNumber(0.25));
			dict.Add("on", new PLBoolean(true));
			dict.Add("blob", new PLData(new byte[] { 1, 2, 250 }));
			PLArray array = new PLArray();
			array.Add(new PLString("x"));
			dict.Add("list", array);

			// The dictionary is written to bytes and read back, then each value type is checked
			// against what was stored.
			PLDictionary back = (PLDictionary)new PLReader().Read(new PLWriter().Write(dict));
			Assert.Equal("a < b & c", ((PLString)back["text"]).String);
			Assert.Equal(42, ((PLNumber)back["count"]).Integer);
			Assert.Equal(0.25, ((PLNumber)back["ratio"]).Real);
			Assert.True(((PLBoolean)back["on"]).Boolean);
			Assert.Equal(new byte[] { 1, 2, 250 }, ((PLData)back["blob"]).Data);
			Assert.Equal("x", ((PLString)((PLArray)back["list"])[0]).String);
			// ToString writes the string with < and & as entities.
			Assert.Contains("<string>a &lt; b &amp; c</string>", dict.ToString());

			// An unclosed document makes the reader throw PListException.
			Assert.Throws<PListException>(() => new PLReader().Read(Encoding.UTF8.GetBytes("<plist><dict>")));
		}

		/// <summary>
		/// A sender's part done by hand: encrypted ALAC packets with one left out, a sync packet,
		/// and the left-out packet sent again when the receiver asks for it.
		/// </summary>
		[Fact]
		public void StreamIsDecodedRepairedAndPlayedAtItsVolume()
		{
			string wav = Path.GetTempFileName();
			Server server = TestReceiver.Start(wav, "");
			Connection connection = null;
			server.ConnectionAdded += (s, e) => connection = e.Connection;
			try
			{
				using (RtspTestClient client = new RtspTestClient(server.Port))
				using (UdpClient control = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				{
					int controlPort = ((IPEndPoint)control.Client.LocalEndPoint).Port;
					// The receiver is given the shared timing listener's port, so its timing
					// requests get answers.
					int timingPort = TimingListener.SharedListener().Port;
					client.Send("SETUP", new Dictionary<string, string> { { "Transport", string.Format(
						"RTP/AVP/UDP;unicast;control_port={0};timing_port={1}", controlPort, timingPort) } });
					// Turns the reply's "name=port" parts into a map; for example
					// "server_port=6000" becomes server_port mapped to 6000.
					Dictionary<string, int> ports = client.Headers["Transport"].Split(';').Where(p => p.Contains("_port="))
						.ToDictionary(p => p.Split('=')[0], p => int.Parse(p.Split('=')[1]));
					client.Send("RECORD");
					client.Send("SET_PARAMETER", null, "volume: -15.000000\r\n");

					short[] signal = AlacTests.TestSignal(AlacTests.kFrames * 60);
					// The packetizer advances the timestamp through ref and reports the sequence
					// number of its last packet.
					ulong timestamp = 0x10000000;
					IList<RtpPacket> packets = new AudioRtpPacketizer().PacketizeAudio(signal, ref timestamp, out ushort lastSeq);
					IPEndPoint audio = new IPEndPoint(IPAddress.Loopback, ports["server_port"]);
					IPEndPoint receiverControl = new IPEndPoint(IPAddress.Loopback, ports["control_port"]);

					// The sync packet carries payload type 0x54 with the marker set, and
					// timestamps equal to the stream's start.
					RtpHeader syncHeader = new RtpHeader { PayloadType = 0x54, Marker = true, SequenceNumber = 7 };
					byte[] sync = new SyncPacket(syncHeader) { NowTimestamp = 0x10000000, NextTimestamp = 0x10000000,
						CurrentTime = new RtpTimeField(RtpTiming.Now) }.PacketData;
					control.Send(sync, sync.Length, receiverControl);

					using (UdpClient sender = new UdpClient(0))
					{
						for (int i = 0; i < packets.Count; i++)
						{
							// Packet 10 is withheld so the receiver sees a gap and asks for it.
							if (i != 10)
								sender.Send(packets[i].EncryptedAudioData, packets[i].EncryptedAudioData.Length, audio);
						}

						IPEndPoint from = null;
						control.Client.ReceiveTimeout = 5000;
						// The receiver's resend request arrives on this control socket; the 5000
						// ms timeout makes the test fail instead of hanging.
						byte[] request = control.Receive(ref from);
						ResendPacket resend = ResendPacket.PacketFromData(RtpHeader.PacketFromData(request), request);
						Assert.Equal(1, resend.Count);
						// Sequence numbers run consecutively, so the first packet's number is
						// lastSeq minus (Count - 1) and the missing one is ten after it. For
						// example, with 60 packets and lastSeq 100, the first is 41 and the
						// missing one is 51. The ushort cast keeps wrap-around right.
						ushort missing = (ushort)(lastSeq - (packets.Count - 1) + 10);
						Assert.Equal(missing, resend.MissedSeqNum);
						sender.Send(packets[10].EncryptedAudioData, packets[10].EncryptedAudioData.Length, audio);
					}

					// At volume 0.5 each sample is halved, and the short cast truncates toward
					// zero.
					short[] expected = signal.Select(s => (short)(s * 0.5f)).ToArray();
					Assert.True(TestReceiver.WaitFor(() => TestReceiver.ReadWav(wav).Length >= expected.Length, 10));
					// The file may hold more than was sent, so only the leading samples are
					// compared.
					Assert.Equal(expected, TestReceiver.ReadWav(wav).Take(expected.Length).ToArray());

					// No audio for the unhappy interval: the session's health worsens.
					Assert.True(TestReceiver.WaitFor(() => connection.Health != ConnectionHealth.Healthy, 5));
				}
			}
			finally
			{
				server.Stop();
			}
		}
	}
}
