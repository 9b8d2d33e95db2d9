/*
 * Drives the RTSP session with one remote speaker over a blocking TCP client: OPTIONS, ANNOUNCE
 * with an SDP for L16 or ALAC, SETUP to learn the speaker's ports, RECORD, FLUSH, and parameter
 * requests for volume, metadata, art and progress. Each request is written whole, and its reply is
 * read before the call returns. Send retries once with Digest credentials on a 401, and it takes
 * the jack status and latency from every successful reply. The CSeq counter, the session id, the
 * Session token and the realm and nonce persist on the object across requests.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

using SymeZa.AirTunes.Client.IPNetworking;
using SymeZa.AirTunes.Client.Rtp;
using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.AirTunes.Client.Rtsp
{
	/// <summary>
	/// The RTSP session with one remote speaker: every request waits for its reply, and a 401 is
	/// answered once with the password's Digest.
	/// </summary>
	class Connection
	{
		/// <summary>
		/// What the speaker's SETUP reply said about its audio port.
		/// </summary>
		internal class RTPState
		{
			/// <summary>
			/// Stays 0 until a SETUP reply's Transport header carries server_port.
			/// </summary>
			public ushort ServerPort;
		}

		private const string kUserAgent = "SymeZa.Airfoil/3.0";
		private const string kUsername = "SymeZa";

		private RemoteSpeakerPersonality mPersonality;
		private TcpSynchronousClient mClient;
		private string mPassword;
		private string mRealm;
		private string mNonce;
		/// <summary>
		/// Incremented before each request is written, so the first request goes out with CSeq 1
		/// and a Digest retry takes the next number.
		/// </summary>
		private int mCSeq;
		/// <summary>
		/// A random non-negative number, used both as the SDP origin session id and as the last
		/// path segment of every request URI.
		/// </summary>
		private string mSessionId = new Random().Next().ToString(CultureInfo.InvariantCulture);
		/// <summary>
		/// Null until a SETUP reply gives a Session header; after that it is repeated on every
		/// request.
		/// </summary>
		private string mSession;
		private RTPState mRTPInitialState = new RTPState();

		public Connection(RemoteSpeakerPersonality personality)
		{
			mPersonality = personality;
		}

		public IPEndPoint RemoteAddress { get; set; }

		public SpeakerOutputType AudioJackStatus { get; private set; }

		/// <summary>
		/// The speaker's own buffering, in samples at 44100 Hz.
		/// </summary>
		public int AudioLatency { get; private set; }

		/// <summary>
		/// The speaker's control port, where syncs go and resend requests come from.
		/// </summary>
		public ushort ControlPort { get; private set; }

		public RTPState RTPInitialState
		{
			get { return mRTPInitialState; }
		}

		public uint RTPTimestamp { get; set; }

		public ushort RTPLastSeqNum { get; set; }

		public void Connect(string password)
		{
			// Closing first drops any earlier TCP client, and clearing the nonce lets the next 401
			// start a fresh Digest retry with the new password.
			Close();
			mPassword = password;
			mNonce = null;
			mClient = new TcpSynchronousClient();
			mClient.Connect(RemoteAddress);
		}

		public void Close()
		{
			if (mClient != null)
			{
				mClient.Dispose();
				mClient = null;
			}
		}

		public void RTSPOptions()
		{
			Send("OPTIONS", "*", null, null, null);
		}

		public void RTSPAnnounce()
		{
			// The {3} here is filled by the String.Format below with FramesPerPacket, 352, because
			// this text is joined to the format string before formatting. Every format other than
			// L16 is announced as AppleLossless.
			string format = mPersonality.AudioFormat == RemoteSpeakerPersonality.AudioFormatPersonalityValue.L16AudioFormat ?
				"a=rtpmap:96 L16/44100/2\r\n" :
				"a=rtpmap:96 AppleLossless\r\na=fmtp:96 {3} 0 16 40 10 14 2 255 0 0 44100\r\n";
			// The origin line carries this side's local address and the connection line carries
			// the speaker's address, both as IP4.
			string sdp = String.Format(CultureInfo.InvariantCulture,
				"v=0\r\no=SymeZa {0} 0 IN IP4 {1}\r\ns=SymeZa\r\nc=IN IP4 {2}\r\nt=0 0\r\n" +
				"m=audio 0 RTP/AVP 96\r\n" + format,
				mSessionId, mClient.LocalEndPoint.Address, RemoteAddress.Address, AudioRtpPacketizer.FramesPerPacket);

			Dictionary<string, string> headers = new Dictionary<string, string>();
			headers.Add("Client-computer-name", Environment.MachineName);
			Send("ANNOUNCE", Uri, headers, "application/sdp", Encoding.UTF8.GetBytes(sdp));
		}

		public void RTSPSetup()
		{
			Dictionary<string, string> headers = new Dictionary<string, string>();
			// Advertises the ports of the shared control and timing listeners.
			headers.Add("Transport", String.Format(CultureInfo.InvariantCulture,
				"RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;control_port={0};timing_port={1}",
				ControlConnection.SharedListener().Port, TimingListener.SharedListener().Port));

			Dictionary<string, string> reply = Send("SETUP", Uri, headers, null, null);
			// A reply without a Session header sets mSession back to null.
			reply.TryGetValue("Session", out mSession);

			string transport;
			reply.TryGetValue("Transport", out transport);
			// A missing Transport header counts as empty and leaves both ports unchanged. Parts
			// without exactly one '=' are skipped. For example,
			// 'RTP/AVP/UDP;unicast;server_port=6000;control_port=6001' sets ServerPort to 6000 and
			// ControlPort to 6001. A value that is not numeric, or is above 65535, throws.
			foreach (string part in (transport ?? "").Split(';'))
			{
				string[] pair = part.Split('=');
				if (pair.Length != 2)
					continue;
				if (pair[0] == "server_port")
					mRTPInitialState.ServerPort = UInt16.Parse(pair[1], CultureInfo.InvariantCulture);
				else if (pair[0] == "control_port")
					ControlPort = UInt16.Parse(pair[1], CultureInfo.InvariantCulture);
			}
		}

		public void RTSPRecord(RtpConnectionTimeSignature signature)
		{
			Dictionary<string, string> headers = new Dictionary<string, string>();
			// The time is written with one decimal place; for example, 0 gives 'npt=0.0-'.
			headers.Add("Range", String.Format(CultureInfo.InvariantCulture, "npt={0:0.0}-", signature.NormalPlayTime));
			headers.Add("RTP-Info", String.Format(CultureInfo.InvariantCulture, "seq={0};rtptime={1}", signature.Sequence, signature.Timestamp));
			Send("RECORD", Uri, headers, null, null);
		}

		/// <summary>
		/// Volume from 0 to 1, sent as -30 to 0 dB.
		/// </summary>
		public void RTSPVolume(float volume)
		{
			// For example, volume 1 gives 0.000000, 0.5 gives -15.000000 and 0 gives -30.000000.
			// Values outside 0 to 1 are passed through unclamped.
			string body = String.Format(CultureInfo.InvariantCulture, "volume: {0:0.000000}\r\n", (volume - 1.0f) * 30.0f);
			Send("SET_PARAMETER", Uri, null, "text/parameters", Encoding.UTF8.GetBytes(body));
		}

		public void RTSPFlush()
		{
			Send("FLUSH", Uri, RtpInfo(), null, null);
		}

		public void RTSPSetDAAPMetadata(byte[] data)
		{
			Send("SET_PARAMETER", Uri, RtpInfo(), "application/x-dmap-tagged", data);
		}

		public void RTSPSetPListMetadata(byte[] data)
		{
			Send("X_RA_SET_PLIST_METADATA", Uri, null, "application/x-apple-plist", data);
		}

		public void RTSPSetImageData(byte[] data, string mimeType)
		{
			// Only speakers taking plist metadata get art through the dedicated method; all
			// others, None included, get a SET_PARAMETER.
			if (mPersonality.AcceptsAlbumArt == RemoteSpeakerPersonality.MetadataPersonalityValue.PListMetadata)
			{
				Send("X_RA_SET_ALBUM_ART", Uri, null, mimeType, data);
			}
			else
			{
				Send("SET_PARAMETER", Uri, RtpInfo(), mimeType, data);
			}
		}

		/// <summary>
		/// Tells a speaker that shows progress that the track's length is unknown.
		/// </summary>
		public void RTSPSetIndeterminateProgress()
		{
			if (mPersonality.AcceptsProgress != RemoteSpeakerPersonality.PersonalityValue.Yes)
			{
				return;
			}
			// All three progress fields hold the current RTPTimestamp; for example, 1000 gives
			// 'progress: 1000/1000/1000'.
			string body = String.Format(CultureInfo.InvariantCulture, "progress: {0}/{0}/{0}\r\n", RTPTimestamp);
			Send("SET_PARAMETER", Uri, null, "text/parameters", Encoding.UTF8.GetBytes(body));
		}

		private string Uri
		{
			get { return "rtsp://" + RemoteAddress.Address + "/" + mSessionId; }
		}

		/// <summary>
		/// Reads RTPLastSeqNum and RTPTimestamp as they are at call time, so they must be set
		/// before FLUSH or a metadata request.
		/// </summary>
		private Dictionary<string, string> RtpInfo()
		{
			Dictionary<string, string> headers = new Dictionary<string, string>();
			headers.Add("RTP-Info", String.Format(CultureInfo.InvariantCulture, "seq={0};rtptime={1}", RTPLastSeqNum, RTPTimestamp));
			return headers;
		}

		/// <summary>
		/// Sends a request and returns the reply's headers; a reply other than 200 throws.
		/// </summary>
		private Dictionary<string, string> Send(string method, string uri, Dictionary<string, string> headers, string contentType, byte[] body)
		{
			int status;
			Dictionary<string, string> reply = Exchange(method, uri, headers, contentType, body, out status);
			// The retry happens at most once per nonce. Once mNonce is set, later 401s throw
			// without a retry until Connect clears it. With no password, a 401 throws at once.
			if (status == 401 && mPassword != null && mNonce == null)
			{
				Dictionary<string, string> challenge = Digest.Parameters(Header(reply, "WWW-Authenticate"));
				challenge.TryGetValue("realm", out mRealm);
				challenge.TryGetValue("nonce", out mNonce);
				reply = Exchange(method, uri, headers, contentType, body, out status);
			}

			if (status == 401)
			{
				throw new RtspAuthorizationException(method);
			}
			if (status != 200)
			{
				throw new RtspException(status, method);
			}

			// For example, 'connected; type=analog' gives Analog. A value starting with
			// 'disconnected', in any case, gives Disconnected. The type checks are case-sensitive.
			string jack = Header(reply, "Audio-Jack-Status");
			if (jack != null)
			{
				AudioJackStatus = jack.StartsWith("disconnected", StringComparison.OrdinalIgnoreCase) ? SpeakerOutputType.Disconnected :
					jack.Contains("type=digital") ? SpeakerOutputType.Digital :
					jack.Contains("type=analog") ? SpeakerOutputType.Analog : SpeakerOutputType.Unknown;
			}
			string latency = Header(reply, "Audio-Latency");
			// A value that is not numeric throws from Int32.Parse, even though the request itself
			// succeeded.
			if (latency != null && mPersonality.HasBadLatencyHeader == RemoteSpeakerPersonality.PersonalityValue.No)
			{
				AudioLatency = Int32.Parse(latency, CultureInfo.InvariantCulture);
			}
			return reply;
		}

		private Dictionary<string, string> Exchange(string method, string uri, Dictionary<string, string> headers, string contentType, byte[] body, out int status)
		{
			StringBuilder request = new StringBuilder();
			request.Append(method).Append(' ').Append(uri).Append(" RTSP/1.0\r\n");
			request.Append("CSeq: ").Append(++mCSeq).Append("\r\n");
			request.Append("User-Agent: ").Append(kUserAgent).Append("\r\n");
			if (mSession != null)
			{
				request.Append("Session: ").Append(mSession).Append("\r\n");
			}
			if (mNonce != null)
			{
				// Added only after a 401 has supplied a nonce, and the response is computed afresh
				// for each request's method and URI.
				bool lowercase = mPersonality.WantsLowercaseAuthorization == RemoteSpeakerPersonality.PersonalityValue.Yes;
				request.AppendFormat("Authorization: Digest username=\"{0}\", realm=\"{1}\", nonce=\"{2}\", uri=\"{3}\", response=\"{4}\"\r\n",
					kUsername, mRealm, mNonce, uri, Digest.Response(kUsername, mRealm, mPassword, method, uri, mNonce, lowercase));
			}
			if (headers != null)
			{
				foreach (KeyValuePair<string, string> header in headers)
				{
					request.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
				}
			}
			if (body != null)
			{
				// Written only when a body is present; a null contentType appends nothing, which
				// leaves an empty Content-Type value.
				request.Append("Content-Type: ").Append(contentType).Append("\r\n");
				request.Append("Content-Length: ").Append(body.Length).Append("\r\n");
			}
			request.Append("\r\n");

			MemoryStream data = new MemoryStream();
			byte[] head = Encoding.UTF8.GetBytes(request.ToString());
			data.Write(head, 0, head.Length);
			if (body != null)
			{
				data.Write(body, 0, body.Length);
			}
			mClient.Write(data.ToArray());

			// The status line, then headers up to a blank line, then any body.
			string[] statusLine = mClient.ReadLine().Split(' ');
			// Takes the second space-separated word; for example, 'RTSP/1.0 200 OK' gives 200. A
			// line with fewer words throws.
			status = Int32.Parse(statusLine[1], CultureInfo.InvariantCulture);
			// Case-insensitive keys let Header find a header however the speaker capitalises it; a
			// repeated header keeps its last value.
			Dictionary<string, string> reply = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (string line = mClient.ReadLine(); line.Length > 0; line = mClient.ReadLine())
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
				{
					reply[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
				}
			}
			int length = Int32.Parse(Header(reply, "Content-Length") ?? "0", CultureInfo.InvariantCulture);
			if (length > 0)
			{
				// The body is read and discarded so that the next reply starts at its status line.
				mClient.ReadBytes(length);
			}
			return reply;
		}

		private static string Header(Dictionary<string, string> headers, string name)
		{
			string value;
			return headers.TryGetValue(name, out value) ? value : null;
		}
	}
}
