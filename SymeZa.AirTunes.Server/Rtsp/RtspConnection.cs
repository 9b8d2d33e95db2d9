/*
 * Serves one RTSP control connection on its own thread. RunThread reads requests through an
 * RtspReader, raises ReceivedPacket, and ProcessRequest answers each by method, passing the client
 * name, samples per packet, remote ports, parameters, metadata, album art and flushes to the
 * RtspConnectionDelegate. Authorization is checked on each request until it succeeds once and then
 * stays granted for the connection. The loop ends when the shared close signaler fires or the
 * connection drops, and Stop blocks until then before closing the stream and socket.
 */
using System;
using SymeZa.AirTunes.Client;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using SymeZa.AirTunes.Server.IPNetworking;
using SymeZa.AirTunes.Server.Rtp.Audio;
using SymeZa.AirTunes.Server.PList;

namespace SymeZa.AirTunes.Server.Rtsp
{
	internal delegate void ReceivedPacket(object sender);

	internal class RtspConnection : IDisposable
	{
		private TcpClient					mTcpClient;
		private NetworkStream				mNetStream;
		private RtspReader					mReader;
		private RtspConnectionDelegate		mDelegate;
		/// <summary>
		/// Once true it stays true, so later requests skip the authorizer.
		/// </summary>
		private bool						mAuthorized;
		/// <summary>
		/// Set when RunThread exits; Stop waits on it so the stream is not closed while the loop is
		/// still running.
		/// </summary>
		private EventWaitHandle				mStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset);

		public RtspConnection(TcpClient tcpClient, SyncCloseSignaler closeSignaler, RtspConnectionDelegate del)
		{
			mTcpClient	= tcpClient;
			mNetStream	= tcpClient.GetStream();
			mDelegate	= del;
			mReader		= new RtspReader(mNetStream, closeSignaler);
		}

		public event ReceivedPacket ReceivedPacket
		{
			// Synchronized accessors lock the instance, so concurrent subscribe and unsubscribe
			// calls do not lose handlers.
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add    { mReceivedPacket += value; }
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { mReceivedPacket -= value; }
		}

		public event EventHandler ConnectionClosed
		{
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			add    { mConnectionClosed += value; }
			[MethodImplAttribute(MethodImplOptions.Synchronized)]
			remove { mConnectionClosed -= value; }
		}

		/// <summary>
		/// Returns at once; requests are handled on a new foreground thread.
		/// </summary>
		public void Run()
		{
			ThreadStart ts		= new ThreadStart(RunThread);
			Thread ourThread	= new Thread(ts);
			ourThread.Start();
		}

		public void Stop()
		{
			// Waits with no timeout, so it blocks until the close signaler has fired or the
			// connection has dropped.
			mStopEvent.WaitOne();
			mNetStream.Close();
			mTcpClient.Close();
		}

		private bool IsRequestAuthorized(RtspRequest request)
		{
			if(!mAuthorized)
				mAuthorized = RtspAuthorizer.IsRequestAuthorized(request);
			return mAuthorized;
		}

		private void ProcessRequest(RtspRequest request)
		{
			RtspResponse response = null;

			Logger.Write("Received request: {0}", request.Method);

			try
			{
				// Built fresh for each request because SETUP and OPTIONS add headers to it, and
				// Dictionary.Add would throw on a key already added by an earlier request.
				Dictionary<string, string> stdDict = new Dictionary<string, string>();
				stdDict.Add("Audio-Jack-Status", "connected; type=digital");

				// Every known method requires authorization; unknown methods get a header-less 404
				// without an authorization check.
				switch(request.Method)
				{
					case "OPTIONS":
						if (IsRequestAuthorized(request))
						{
							string options = "ANNOUNCE, SETUP, RECORD, FLUSH, TEARDOWN, OPTIONS, SET_PARAMETER";
							stdDict.Add("Public", options);
							response = new RtspResponse(200, "OK", stdDict, null);
						}
						else
						{
							response = UnauthorizedResponse(request);
						}
						break;

					case "ANNOUNCE":
						if (IsRequestAuthorized(request))
						{
							//Technically we should return an error if we don't like the content
							CheckAnnounceHeaders(request);
							response = new RtspResponse(200, "OK", stdDict, null);
						}
						else
						{
							response = UnauthorizedResponse(request);
						}
						break;

					case "SETUP":
						if (IsRequestAuthorized(request))
							response = ResponseForSetup(request, stdDict);
						else
							response = UnauthorizedResponse(request);
						break;

					case "RECORD":
						if (IsRequestAuthorized(request))
							response = new RtspResponse(200, "OK", stdDict, null);
						else
							response = UnauthorizedResponse(request);
						break;

					case "FLUSH":
						if (IsRequestAuthorized(request))
							response = ResponseForFlush(request, stdDict);
						else
							response = UnauthorizedResponse(request);
						break;

					case "TEARDOWN":
						if (IsRequestAuthorized(request))
							response = new RtspResponse(200, "OK", stdDict, null);
						else
							response = UnauthorizedResponse(request);
						break;

					case "SET_PARAMETER":
						if (IsRequestAuthorized(request))
							response = ResponseForSetParameter(request, stdDict);
						else
							response = UnauthorizedResponse(request);
						break;

					case "X_RA_SET_PLIST_METADATA":
						if (IsRequestAuthorized(request))
							response = ResponseForSetPListMetadataRequest(request, stdDict);
						else
							response = UnauthorizedResponse(request);
						break;

					case "X_RA_SET_ALBUM_ART":
						if (IsRequestAuthorized(request))
							response = ResponseForSetAlbumArtRequest(request, stdDict);
						else
							response = UnauthorizedResponse(request);
						break;

					default:
						response = new RtspResponse(404, "Not Found", null, null);
						break;
				}
			}
			catch (ApplicationException)
			{
				// An ApplicationException thrown while building a response becomes a header-less
				// 500; other exception types are not caught here or in RunThread.
				response = new RtspResponse(500, "Internal server error", null, null);
			}

			Logger.Write("Replying: {0}", response.ReasonPhrase);
			// Set after the switch so every reply, error replies included, echoes the request's
			// CSeq.
			response.CSeq = request.GetHeaderValue("CSeq");

			byte[] replyData = response.Data;
			mNetStream.Write(replyData, 0, replyData.Length);
		}

		private void RunThread()
		{
			bool keepRunning = true;
			while (keepRunning)
			{
				try
				{
					// The loop exits on SyncClosedException, a requested close with no event, or
					// on AirTunesConnectionClosedException, which raises ConnectionClosed with
					// null arguments.
					RtspRequest request	= mReader.ReadRequest();
					// Fires for each request that was read, before it is processed.
					OnReceivedPacket();
					ProcessRequest(request);
				}
				catch (SyncClosedException)
				{
					keepRunning = false;
				}
				catch (AirTunesConnectionClosedException)
				{
					OnConnectionClosed(null);
					keepRunning = false;
				}
			}
			// Reached on every normal exit from the loop, letting Stop proceed.
			mStopEvent.Set();
		}

		private void CheckAnnounceHeaders(RtspRequest request)
		{
			// The header is optional; when it is absent the delegate is not told a name.
			string compName = request.GetHeaderValue("Client-computer-name");
			if (compName != null)
				mDelegate.SetClientComputerName(compName);

			ExtractSessionDescription(request.BodyString);
		}

		/// <summary>
		/// Scans the body's lines for "a=fmtp:" and takes the second space-separated field as
		/// samples per packet. For example, "a=fmtp:96 352 0 16" splits into "96", "352", … and
		/// yields 352.
		/// </summary>
		private void ExtractSessionDescription(string body)
		{
			string[] lines = body.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
			foreach (string line in lines)
			{
				int eqloc = line.IndexOf('=');
				if (eqloc >=0)
				{
					string lhs = line.Substring(0, eqloc);
					string rhs = line.Substring(eqloc + 1);
					if (lhs == "a")
					{
						eqloc = rhs.IndexOf(':');
						// Greater than zero requires a non-empty attribute name before the colon.
						if (eqloc > 0)
						{
							string lhs2	= rhs.Substring(0, eqloc);
							string rhs2	= rhs.Substring(eqloc+1);
							if (lhs2 == "fmtp")
							{
								string[] fmtpFields = rhs2.Split(' ');
								try
								{
									uint spPacket = UInt32.Parse(fmtpFields[1], CultureInfo.InvariantCulture);
									Logger.Write("Got samples per packet: {0}", spPacket);
									mDelegate.SetSamplesPerPacket(spPacket);
								}
								catch (FormatException e)
								{
									// Unparsable values are only logged, and the delegate is not
									// called.
									Logger.Write("Couldn't parse samples per packet: {0}. {1}", fmtpFields[1], e);
								}
								catch (OverflowException e)
								{
									Logger.Write("Couldn't parse samples per packet: {0}. {1}", fmtpFields[1], e);
								}
							}
						}
					}
				}
			}
		}

		private void ExtractTransportHeader(string transportHeader)
		{
			// A missing header, or a port that is not a number, leaves the port unfound.
			string[] parts = (transportHeader ?? string.Empty).Split(';');

			// A failed TryParse stores 0, so a non-numeric port ends up out of range just like a
			// missing one.
			int control_port = -1;
			int timing_port = -1;
			// Prefixes match case-insensitively, and a repeated field overwrites the earlier
			// value. For example, "RTP/AVP/UDP;unicast;control_port=6001;timing_port=6002" gives
			// 6001 and 6002.
			foreach (string part in parts)
			{
				string control_prefix = "control_port=";
				string timing_prefix = "timing_port=";
				if (part.StartsWith(control_prefix, StringComparison.OrdinalIgnoreCase))
					Int32.TryParse(part.Substring(control_prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out control_port);
				else if (part.StartsWith(timing_prefix, StringComparison.OrdinalIgnoreCase))
					Int32.TryParse(part.Substring(timing_prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out timing_port);
			}
			
			// Both ports must fall in 1..65535, or the setup fails with ProtocolException.
			if (control_port <= 0 || control_port > 65535 || timing_port <= 0 || timing_port > 65535)
				throw new ProtocolException("Couldn't find timing port or control port");

			mDelegate.SetRemotePorts(control_port, timing_port);
		}

		private RtspResponse ResponseForSetup(RtspRequest request, Dictionary<string, string> stdDict)
		{
			// The client's ports are recorded before local ports are requested, so a bad Transport
			// header fails before any local lookup.
			ExtractTransportHeader(request.GetHeaderValue("Transport"));

			int controlPort = -1, timingPort = -1, serverPort = -1;
			if (!mDelegate.GetLocalPorts(out serverPort, out controlPort, out timingPort))
				throw new ProtocolException("Ports not available");

			string transportHeader = string.Format(CultureInfo.InvariantCulture, "RTP/AVP/UDP;unicast;interleaved=0-1;mode=record;server_port={0};control_port={1};timing_port={2}",
				serverPort, controlPort, timingPort);
			stdDict.Add("Transport", transportHeader);
			stdDict.Add("Session", "1");
			// Multiplies Latency by 44100 and truncates. A Latency of 2.0 gives 88200.
			int latency = (int)((RtpAudioPacketPlayer.Latency) * 44100);
			stdDict.Add("Audio-Latency", latency.ToString(CultureInfo.InvariantCulture));
			return new RtspResponse(200, "OK", stdDict, null);
		}

		private RtspResponse ResponseForSetParameter(RtspRequest request, Dictionary<string, string> stdDict)
		{
			// Splits on colon and whitespace and pairs tokens in order. "volume: -20.0" gives
			// SetParameter("volume", "-20.0"); an odd trailing token is dropped.
			string[] set_params = request.BodyString.Split(new char[] {':', ' ', '\t', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
			int numPairs = set_params.Length / 2;
			for (int i = 0; i < numPairs; i++) 
				mDelegate.SetParameter(set_params[i*2], set_params[i*2+1]);

			return new RtspResponse(200, "OK", stdDict, null);
		}

		private RtspResponse ResponseForFlush(RtspRequest request, Dictionary<string, string> stdDict)
		{
			mDelegate.RTSPRequestFlush();
			return new RtspResponse(200, "OK", stdDict, null);
		}

		private RtspResponse ResponseForSetPListMetadataRequest(RtspRequest request, Dictionary<string, string> stdDict)
		{
			// The delegate is updated only when the body parses as a dict whose title, album and
			// artist entries are all PLString; otherwise the reply is 500.
			bool goodData = false;
			PLDictionary dict = null;
			try
			{
				var reader	= new PLReader();
				PLElement dictPl = reader.Read(request.Body);
				dict = dictPl as PLDictionary;
				if (dict != null)
				{
					goodData = true;
					foreach (string key in new string[] { "title", "album", "artist" })
					{
						// The short-circuit || tests ContainsKey first, because the indexer throws
						// on a missing key.
						if (!dict.ContainsKey(key) || !(dict[key] is PLString))
							goodData = false;
					}
				}
			}
			catch (PListException)
			{
				goodData = false;
			}

			if (goodData)
			{
				var keyValuePairs = new Dictionary<string, string>();
				keyValuePairs["title"]	= ((PLString)dict["title"]).String;
				keyValuePairs["artist"]	= ((PLString)dict["artist"]).String;
				keyValuePairs["album"]	= ((PLString)dict["album"]).String;
				mDelegate.SetMetadata(keyValuePairs);
			}

			RtspResponse reply = null;
			if (goodData)
				reply = new RtspResponse(200, "OK", stdDict, null);
			else
				reply = new RtspResponse(500, "Internal Server Error", stdDict, null);
			return reply;
		}

		private RtspResponse ResponseForSetAlbumArtRequest(RtspRequest request, Dictionary<string, string> stdDict)
		{
			Image image = null;
			// The stream is not disposed: an image reads from its stream for as long as it lives.
			var imageStream	= new MemoryStream(request.Body);
			try
			{
				// Image.FromStream throws ArgumentException when the bytes are not a recognised
				// image format, which becomes a 500 reply.
				image = Image.FromStream(imageStream);	
			}
			catch (ArgumentException)
			{
				return new RtspResponse(500, "Internal Server Error", stdDict, null);
			}

			// The image is not disposed here.
			mDelegate.SetMetadataImage(image);

			return new RtspResponse(200, "OK", stdDict, null);
		}

		private static RtspResponse UnauthorizedResponse(RtspRequest request)
		{
			// The 401 carries only the authorizer's challenge headers, not Audio-Jack-Status.
			var headers = RtspAuthorizer.GenerateUnauthorizedHeaders();
			return new RtspResponse(401, "Unauthorized", headers, null);
		}

		#region Events

		private ReceivedPacket mReceivedPacket;

		protected virtual void OnReceivedPacket()
		{
			// Raised with this connection as the sender; nothing happens if there are no
			// subscribers.
			if (mReceivedPacket != null)
				mReceivedPacket(this);
		}

		private EventHandler mConnectionClosed;

		protected virtual void OnConnectionClosed(EventArgs e)
		{
			if (mConnectionClosed != null)
				mConnectionClosed(this, e);
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// Only the stop event is released here; the stream and TcpClient are closed by Stop,
			// not by Dispose.
			if (disposing)
				mStopEvent.Dispose();
		}

		~RtspConnection() {
			Dispose(false);
		}
		#endregion
	}
}
