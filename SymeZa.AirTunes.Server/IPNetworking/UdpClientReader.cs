using System.Net;
using System.Net.Sockets;
using System.IO;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	/// <summary>
	/// Simple wrapper that makes UDP reads respond to cancellation
	/// </summary>
	internal class UdpClientReader
	{
		private UdpClient	mUdpClient;
		private SyncCloseSignaler	mCloseSignaler;

		/// <summary>
		/// Constructs an object that reads UDP data but can be closed.
		/// </summary>
		/// <param name="client">UdpClient to read from</param>
		/// <param name="closeSignaler">Close signaler that likes this is listening to</param>
		public UdpClientReader(UdpClient client, SyncCloseSignaler closeSignaler)
		{
			mUdpClient			= client;
			mCloseSignaler		= closeSignaler;
		}
		/// <summary>
		/// Same as UdpClient::Receive except will also respond to signals to stop.
		/// If stopped this way, will throw SyncClosedException
		/// </summary>
		/// <returns>The message received</returns>
		public byte[] ReceiveMessage(ref IPEndPoint remoteEP)
		{
			try
			{
				var ar = mUdpClient.BeginReceive(SyncCloseSignaler.NothingAsyncCb, null);
				mCloseSignaler.WaitOnAsyncResult(ar);
				return mUdpClient.EndReceive(ar, ref remoteEP);
			}
			catch (IOException e)
			{
				throw new AirTunesConnectionClosedException("IO exception on ReceiveMessage", e);
			}
			catch (SocketException e)
			{
				throw new AirTunesConnectionClosedException("SocketException exception on ReceiveMessage", e);
			}
		}
	}
}
