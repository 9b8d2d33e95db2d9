/*
 * Parses RTSP requests from a network stream, keeping received bytes in mPending. ReadLine and
 * ReadBytes take their data from that buffer and call ReadMore until a newline or enough bytes are
 * held. ReadMore reads up to 4096 bytes at a time while waiting on the close signaler. Bytes past
 * the current request stay pending for the next ReadRequest call. Stream errors, disposal and end
 * of stream all become AirTunesConnectionClosedException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using SymeZa.AirTunes.Server.IPNetworking;

namespace SymeZa.AirTunes.Server.Rtsp
{
	/// <summary>
	/// Reads requests off the sender's stream: the request line, the headers up to a blank line,
	/// and a body of Content-Length bytes.
	/// </summary>
	internal class RtspReader
	{
		private NetworkStream mStream;
		private SyncCloseSignaler mCloseSignaler;
		private MemoryStream mPending = new MemoryStream();

		public RtspReader(NetworkStream stream, SyncCloseSignaler closeSignaler)
		{
			mStream = stream;
			mCloseSignaler = closeSignaler;
		}

		/// <summary>
		/// Throws SyncClosedException when the signaler closes and
		/// AirTunesConnectionClosedException when the stream ends.
		/// </summary>
		public RtspRequest ReadRequest()
		{
			string requestLine;
			do
			{
				// Skips empty lines left between requests.
				requestLine = ReadLine();
			} while (requestLine.Length == 0);

			// Only the method is kept; the URI and version on the request line are dropped.
			RtspRequest request = new RtspRequest(requestLine.Split(' ')[0]);

			for (string line = ReadLine(); line.Length > 0; line = ReadLine())
			{
				int colon = line.IndexOf(':');
				// Lines without a colon, or starting with one, are ignored.
				if (colon > 0)
				{
					request.SetHeaderValue(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim());
				}
			}

			string contentLength = request.GetHeaderValue("Content-Length");
			if (contentLength != null)
			{
				// Int32.Parse throws on a non-numeric Content-Length; without the header the
				// request has no body.
				request.Body = ReadBytes(Int32.Parse(contentLength, CultureInfo.InvariantCulture));
			}
			return request;
		}

		private string ReadLine()
		{
			while (true)
			{
				byte[] pending = mPending.ToArray();
				// A line ends at LF, and any CR before it is trimmed, so "CSeq: 1\r\n" gives
				// "CSeq: 1".
				int end = Array.IndexOf(pending, (byte)'\n');
				if (end >= 0)
				{
					// Takes end + 1 so the newline itself is consumed too.
					Take(end + 1);
					return Encoding.UTF8.GetString(pending, 0, end).TrimEnd('\r');
				}
				ReadMore();
			}
		}

		private byte[] ReadBytes(int count)
		{
			// The body can arrive over several reads, so reading continues until count bytes are
			// held.
			while (mPending.Length < count)
			{
				ReadMore();
			}
			byte[] bytes = new byte[count];
			Array.Copy(mPending.ToArray(), bytes, count);
			Take(count);
			return bytes;
		}

		/// <summary>
		/// Drops the first count pending bytes.
		/// </summary>
		private void Take(int count)
		{
			byte[] pending = mPending.ToArray();
			mPending = new MemoryStream();
			// Copies what is left into a new stream whose position is at its end, so later reads
			// append; with 10 bytes pending, Take(4) leaves the last 6.
			mPending.Write(pending, count, pending.Length - count);
		}

		private void ReadMore()
		{
			byte[] buffer = new byte[4096];
			int read;
			try
			{
				IAsyncResult ar = mStream.BeginRead(buffer, 0, buffer.Length, SyncCloseSignaler.NothingAsyncCb, null);
				mCloseSignaler.WaitOnAsyncResult(ar);
				read = mStream.EndRead(ar);
			}
			catch (IOException e)
			{
				throw new AirTunesConnectionClosedException("IO exception on RTSP read", e);
			}
			catch (ObjectDisposedException e)
			{
				throw new AirTunesConnectionClosedException("RTSP stream closed", e);
			}

			// A read of zero bytes means the sender has closed its side of the connection.
			if (read == 0)
			{
				throw new AirTunesConnectionClosedException("The sender closed the RTSP connection");
			}
			mPending.Write(buffer, 0, read);
		}
	}
}
