using System;
using SymeZa.AirTunes.Client;
using System.Net;
using System.Net.Sockets;
using SymeZa.AirTunes.Server.IPNetworking;
using System.Threading;
using SymeZa.AirTunes.Server.Rtsp;

namespace SymeZa.AirTunes.Server
{
	/// <summary>
	/// Base for UDP channels: binds a socket, reads datagrams on its own thread and hands each to
	/// HandlePacket.
	/// </summary>
	abstract class UdpConnection : IDisposable
	{
		#region Protected Members

		protected UdpClient mUdpClient;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="closeSignaler">SyncCloseSignaler shared among all connections</param>
		protected UdpConnection( SyncCloseSignaler closeSignaler )
		{
			// Make a connection at the preferred port, if any
			if ( PreferredPort >= 0 )
			{
				try
				{
					// PreferredPort is read during base construction, before any subclass
					// constructor runs, so overrides must not depend on subclass fields.
					mUdpClient = new UdpClient( PreferredPort );
				}
				catch ( SocketException e )
				{
					// If the preferred port was in use, just make allow it to make one at random.
					if ( e.SocketErrorCode == SocketError.AddressAlreadyInUse )
					{
						mUdpClient = null;
					}
					else
					{
						throw;
					}
				}
			}

			// A negative preferred port, or one already in use, falls through to port 0, where the
			// system picks any free port; Port reports the port actually bound.
			if ( mUdpClient == null )
			{
				mUdpClient = new UdpClient( 0 );
			}
			Logger.Write( "{0} - setup UDP connection on {1}", GetType(), this.mUdpClient.Client.LocalEndPoint );

			// Make the reader
			mUdpClientReader = new UdpClientReader( mUdpClient, closeSignaler );
		}

		/// <summary>
		/// Channel preferred port
		/// </summary>
		protected abstract int PreferredPort
		{
			get;
		}

		/// <summary>
		/// Delegate for incoming packets
		/// </summary>
		/// <param name="packetData"></param>
		protected abstract void HandlePacket( byte[] packetData );
		#endregion

		/// <summary>
		/// Returns the port on which we're listening
		/// </summary>
		public int Port
		{
			get
			{
				return ((IPEndPoint) mUdpClient.Client.LocalEndPoint).Port;
			}
		}

		public virtual void Run()
		{
			ThreadStart run = new ThreadStart( RunThread );

			Thread t = new Thread( run );
			t.Start();

		}

		public virtual void Stop()
		{
			// Wait for the thread to signal completion before stopping
			mStopEvent.WaitOne();

			// Shut out the read thread
			mUdpClient.Close();
		}

		private void RunThread()
		{
			bool more = true;

			while ( more )
			{
				try
				{
					IPEndPoint endPoint = new IPEndPoint( IPAddress.Any, 0 );
					// Read a message
					byte[] messageData = mUdpClientReader.ReceiveMessage( ref endPoint );

					// Raised before parsing, so it fires for every datagram, including ones later
					// rejected.
					OnReceivedPacket();

					// Handle the packet
					HandlePacket( messageData );
				}
				catch ( SyncClosedException )
				{
					more = false;
				}
				catch ( AirTunesConnectionClosedException )
				{
					more = false;
				}
			}

			// Signal completion
			mStopEvent.Set();
		}

		public event ReceivedPacket ReceivedPacket;

		/// <summary>
		/// Manual reset keeps it set once the loop ends, so every later WaitOne returns at once.
		/// </summary>
		private EventWaitHandle mStopEvent = new EventWaitHandle( false, EventResetMode.ManualReset );

		protected virtual void OnReceivedPacket()
		{
			if ( ReceivedPacket != null )
			{
				ReceivedPacket( this );
			}
		}

		/// <summary>
		/// This code added by Microsoft FxCop
		/// to correctly implement the disposable pattern
		/// </summary>
		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}



		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				this.mUdpClient.Dispose();
				this.mStopEvent.Dispose();
			}
		}

		~UdpConnection()
		{
			Dispose(false);
		}

		private UdpClientReader mUdpClientReader;
	}
}
