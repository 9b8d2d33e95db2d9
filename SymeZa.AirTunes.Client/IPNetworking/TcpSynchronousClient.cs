/*
 * Wraps a TcpClient for blocking use, with failures turned into SpeakerException subclasses.
 * Connect must run first; it waits on the shared SyncCloseSignaler, so a close signal can end the
 * wait. After that, reads go through a StreamLineReader tied to the same signaler.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Client.IPNetworking
{
	class ConnectionClosedException : SpeakerException
	{
		public ConnectionClosedException()
			: base("Connection Closed", "The remote speaker closed the connection") {}
	}

	class ConnectionAbortedException : SpeakerException
	{
        public ConnectionAbortedException()
			: base("Connection Aborted", "The connection to the remote speaker was aborted") {}
	}
}

namespace SymeZa.AirTunes.Client.IPNetworking
{
	/// <summary>
	/// A TCP connection read line by line, whose blocking calls end when the shared close
	/// signaler closes.
	/// </summary>
	class TcpSynchronousClient : IDisposable
	{
		private TcpClient mClient;
		private NetworkStream mStream;
		private StreamLineReader mReader;

		/// <summary>
		/// A refused connection is a SpeakerException; a close signalled meanwhile aborts.
		/// </summary>
		public void Connect(IPEndPoint endPoint)
		{
			mClient = new TcpClient(endPoint.AddressFamily);
			try
			{
				// A no-op callback lets WaitOnAsyncResult do the blocking, so a signalled close
				// ends the wait as a SyncClosedException, which is rethrown as
				// ConnectionAbortedException; a refused connect comes back from EndConnect as a
				// SocketException.
				IAsyncResult ar = mClient.BeginConnect(endPoint.Address, endPoint.Port, SyncCloseSignaler.NothingAsyncCb, null);
				SyncCloseSignaler.SharedSignaler.WaitOnAsyncResult(ar);
				mClient.EndConnect(ar);
			}
			catch (SyncClosedException)
			{
				throw new ConnectionAbortedException();
			}
			catch (SocketException e)
			{
				throw new SpeakerException("Unable to connect", e.Message);
			}
			// The stream and reader exist only after a successful Connect, so Write, ReadLine and
			// ReadBytes depend on it having run.
			mStream = mClient.GetStream();
			mReader = new StreamLineReader(mStream, SyncCloseSignaler.SharedSignaler);
		}

		public IPEndPoint LocalEndPoint
		{
			get { return (IPEndPoint)mClient.Client.LocalEndPoint; }
		}

		public void Write(byte[] data)
		{
			try
			{
				mStream.Write(data, 0, data.Length);
			}
			catch (IOException)
			{
				// A write that fails with IOException is reported as the remote side having closed
				// the connection.
				throw new ConnectionClosedException();
			}
		}

		public string ReadLine()
		{
			return mReader.ReadLine();
		}

		public byte[] ReadBytes(int count)
		{
			return mReader.ReadBytes(count);
		}

		public void Dispose()
		{
			if (mClient != null)
			{
				mClient.Close();
			}
		}
	}
}
