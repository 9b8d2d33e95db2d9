using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SymeZa.AirTunes.Client.IPNetworking
{
	/// <summary>
	/// A UDP socket on the preferred port, or on a free one when that is taken, whose datagrams
	/// are handed to HandlePacket on a thread of its own once Run is called.
	/// </summary>
	internal abstract class UdpConnection
	{
		private RAUdpClient mClient;

		protected UdpConnection()
		{
			try
			{
				mClient = new RAUdpClient(PreferredPort);
			}
			catch (SocketException e)
			{
				if (e.SocketErrorCode != SocketError.AddressAlreadyInUse)
				{
					throw;
				}
				mClient = new RAUdpClient(0);
			}
		}

		protected abstract int PreferredPort { get; }

		protected abstract void HandlePacket(IPEndPoint remoteEndPoint, byte[] packetData);

		public int Port
		{
			get { return mClient.Client.LocalEndPoint.Port; }
		}

		public void Run()
		{
			Thread thread = new Thread(RunThread);
			thread.IsBackground = true;
			thread.Start();
		}

		public int Send(byte[] data, IPEndPoint remoteEndPoint)
		{
			return mClient.Send(data, remoteEndPoint);
		}

		private void RunThread()
		{
			while (true)
			{
				IPEndPoint remoteEndPoint = null;
				byte[] data;
				try
				{
					data = mClient.Receive(ref remoteEndPoint);
				}
				catch (SocketException e)
				{
					Logger.Write("{0} receive failed: {1}", GetType(), e.Message);
					continue;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
				HandlePacket(remoteEndPoint, data);
			}
		}
	}
}
