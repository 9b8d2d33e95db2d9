/*
 * Starts receiver Servers in the test process on a background UI thread, reads the samples they
 * write to WAV files, and polls for conditions with a timeout. The window is created once and
 * stored in a static field, and every later server reuses it. RtspTestClient sends one RTSP
 * request at a time over a TCP connection, then parses the reply's status code and headers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SymeZa.AirTunes.Server;
using SymeZa.AirTunes.Stubs;

namespace SymeZa.Tests
{
	/// <summary>
	/// Runs a receiver the way its Main does, on a free port, with its window on a UI thread.
	/// </summary>
	static class TestReceiver
	{
		static Form sWindow;

		public static Server Start(string wavPath, string password)
		{
			if (sWindow == null)
			{
				ManualResetEvent shown = new ManualResetEvent(false);
				// The thread runs a message loop for the lifetime of the process, and all servers
				// get this window as their owner.
				Thread ui = new Thread(() =>
				{
					Form window = new Form();
					// sWindow is set in Load, so Start waits until the form exists and its message
					// loop is running.
					window.Load += (s, e) => { sWindow = window; shown.Set(); };
					Application.Run(window);
				});
				// As a background thread, the message loop does not keep the test process alive.
				ui.IsBackground = true;
				ui.SetApartmentState(ApartmentState.STA);
				ui.Start();
				shown.WaitOne();
			}

			// These settings are global, so each Start overwrites the port and password used by
			// any server created after it.
			AirTunes.Server.Properties.Settings.Default.RtspPort = 0;
			AirTunes.Server.Properties.Settings.Default.Password = password;
			Server server = new Server(sWindow, new WavFileAudioPlayerFactory(wavPath));
			server.Start();
			return server;
		}

		/// <summary>
		/// The samples of a WAV file the audio device stand-in wrote.
		/// </summary>
		public static short[] ReadWav(string path)
		{
			// ReadWrite sharing allows reading while the writer still has the file open.
			using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				byte[] data = new byte[file.Length];
				file.Read(data, 0, data.Length);
				// The first 44 bytes are skipped as the header; for example, 244 bytes give 100
				// samples, and an odd trailing byte is dropped.
				if (data.Length < 44)
					return new short[0];
				short[] samples = new short[(data.Length - 44) / 2];
				Buffer.BlockCopy(data, 44, samples, 0, samples.Length * 2);
				return samples;
			}
		}

		public static bool WaitFor(Func<bool> condition, double seconds)
		{
			DateTime end = DateTime.UtcNow.AddSeconds(seconds);
			// The condition is checked before the deadline, so one that is already true succeeds
			// even with zero seconds.
			while (!condition())
			{
				if (DateTime.UtcNow > end)
					return false;
				Thread.Sleep(20);
			}
			return true;
		}
	}

	/// <summary>
	/// A bare RTSP client: sends one request, reads the status and headers of the reply.
	/// </summary>
	class RtspTestClient : IDisposable
	{
		TcpClient mClient;
		NetworkStream mStream;
		/// <summary>
		/// Incremented before each request, so the first CSeq sent is 1.
		/// </summary>
		int mCSeq;

		public RtspTestClient(int port)
		{
			mClient = new TcpClient("127.0.0.1", port);
			mStream = mClient.GetStream();
		}

		public int Status;
		public Dictionary<string, string> Headers;

		public int Send(string method, Dictionary<string, string> headers = null, string body = null)
		{
			return Send(method, headers, body == null ? null : Encoding.UTF8.GetBytes(body));
		}

		public int Send(string method, Dictionary<string, string> headers, byte[] body)
		{
			StringBuilder request = new StringBuilder();
			request.Append(method).Append(" rtsp://127.0.0.1/1 RTSP/1.0\r\nCSeq: ").Append(++mCSeq).Append("\r\n");
			foreach (KeyValuePair<string, string> header in headers ?? new Dictionary<string, string>())
				request.Append(header.Key).Append(": ").Append(header.Value).Append("\r\n");
			byte[] bodyBytes = body ?? new byte[0];
			// The Content-Length header is added only when a body is given, so an empty array
			// still sends Content-Length: 0.
			if (body != null)
				request.Append("Content-Length: ").Append(bodyBytes.Length).Append("\r\n");
			request.Append("\r\n");
			byte[] head = Encoding.UTF8.GetBytes(request.ToString());
			mStream.Write(head, 0, head.Length);
			mStream.Write(bodyBytes, 0, bodyBytes.Length);

			// In a status line such as "RTSP/1.0 200 OK", the second token is the code.
			Status = int.Parse(ReadLine().Split(' ')[1], CultureInfo.InvariantCulture);
			Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			// Header lines are read up to the blank line, and any reply body is left unread. A
			// repeated header keeps its last value, and each line is split at its first colon.
			for (string line = ReadLine(); line.Length > 0; line = ReadLine())
				Headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
			return Status;
		}

		string ReadLine()
		{
			StringBuilder line = new StringBuilder();
			// Reads byte by byte and maps each byte directly to a char, dropping carriage returns;
			// end of stream throws.
			for (int c = mStream.ReadByte(); c != '\n'; c = mStream.ReadByte())
			{
				if (c < 0)
					throw new IOException("closed");
				if (c != '\r')
					line.Append((char)c);
			}
			return line.ToString();
		}

		public void Dispose()
		{
			mClient.Close();
		}
	}
}
