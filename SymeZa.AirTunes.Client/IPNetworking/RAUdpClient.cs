/* -*- Mode: C; tab-width: 8; indent-tabs-mode: t; c-basic-offset: 8 -*- */

using System;
using System.Net;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Client.IPNetworking
{
	/// <summary>
	/// RAUdpClient implements the most basic UDP functionalities
	/// </summary>
	internal class RAUdpClient : IDisposable
	{
		#region Private Members
		/// <summary>
		/// An AddressFamily object that holds the AddressFamily preference 
		/// of the RAUdpClient
		/// </summary>
		private AddressFamily addressFamily;

		/// <summary>
		/// Used by the Dispose methods.
		/// </summary>
		private bool isDisposed;
		
		/// <summary>
		/// An Underlying System.Net.Sockets object used by the RAUdpClient class.
		/// </summary>
		private Socket socket;

		/// <summary>
		/// The local socketadress that we are listening to
		/// </summary>
		private IPEndPoint localEndpoint = null;
		
		#endregion Private Members

		/// <summary>
		/// Initializes a new instance of the RAUdpClient class
		/// bound to the given port with IPv4
		/// </summary>
		public RAUdpClient(int port)
			: this(port, AddressFamily.InterNetwork)
		{
		}

		/// <summary>
		/// 65536 bytes holds any UDP datagram. The buffer is reused by every Receive call, and each
		/// call copies its data out before returning.
		/// </summary>
		byte[] buffer = new byte[65536];

		/// <summary>
		/// Initializes a new instance of the RAUdpClient class
		/// bound to the given port with the given AddressFamily
		/// </summary>
		/// <param name="port">the localPort where we listen to UDP messages</param>
		/// <param name="family">Indicate the AddressFamily of RAUdpClient</param>
		public RAUdpClient(int port, AddressFamily family)
		{
			isDisposed = false;
			switch(family)
			{
			case AddressFamily.InterNetwork:
			case AddressFamily.InterNetworkV6:
				// If socket creation fails, the client is marked disposed and the exception is
				// rethrown.
				try {
					socket = new Socket(family, SocketType.Dgram, ProtocolType.Udp);
					if(AddressFamily.InterNetwork == family) {
						// The wildcard address binds every interface of the chosen family.
						localEndpoint = new IPEndPoint(IPAddress.Any, port);
					} else {
						localEndpoint = new IPEndPoint(IPAddress.IPv6Any, port);
					}
				} catch(SocketException) {
					isDisposed = true;
					throw;
				}
				Logger.Write(2, "Created socket {0}", socket);
				// Receive uses this to pick a wildcard endpoint of the same family.
				addressFamily = localEndpoint.AddressFamily;
				
				try
				{
					// Mono shares addresses by default; a port already taken must be refused, so
					// that the caller falls back to a free one.
					socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
					// Bind to all interfaces
					socket.Bind(localEndpoint);
					// With port 0 the system picks the port, so the bound endpoint is read back.
					localEndpoint = (IPEndPoint)socket.LocalEndPoint;
				}
				catch(SocketException)
				{
					// cleanup socket
					socket.Close();
					// The socket is closed before the exception is rethrown, so a failed bind
					// keeps no open handle.
					isDisposed = true;
					throw;
				}

				Logger.Write(2, "Socket {0} bound to {1}", socket, localEndpoint);
				break;
			// Other families are rejected before any socket is created.
			default:
				throw new ArgumentException
					("UDP Client initiated with invalid address family.");
			}
		}

		/// <summary>
		/// Connects the socket to a default remote host used by Send(byte[]).
		/// </summary>
		/// <param name="endPoint">the remote host and port</param>
		public void Connect(IPEndPoint endPoint) {
			if(null == endPoint) {
				throw new ArgumentNullException("endPoint");
			}
			if(isDisposed){ 
				throw new ObjectDisposedException("RAUdpClient");
			}
			// On UDP this only sets the default destination for Send(byte[]). Winsock also drops
			// incoming datagrams from other peers once the socket is connected.
			socket.Connect(endPoint);
		}

		/// <summary>
		/// Returns the UDP datagram that was sent by a remote host. If there is no
		/// message available in the queue this method will block until one is
		/// available.
		/// </summary>
		/// <param name="remoteEndPoint">An IPEndPoint object that represents the
		/// host and port where the datagram was sent from.</param>
		/// <returns>a buffer that contains the message send by a remote host</returns>
		public byte[] Receive(ref IPEndPoint remoteEndPoint) {
			if(isDisposed){ 
				throw new ObjectDisposedException("RAUdpClient");
			}
			EndPoint endPoint;
			// ReceiveFrom needs an endpoint of the socket's own family. It is overwritten with the
			// sender's address.
			if(addressFamily == AddressFamily.InterNetwork) {
				endPoint = new IPEndPoint(IPAddress.Any, 0);
			}
			else {
				endPoint = new IPEndPoint(IPAddress.IPv6Any, 0);
			}

			// Blocks until a datagram arrives. An empty datagram gives 0, and so an empty result
			// array.
			int received = socket.ReceiveFrom(buffer, ref endPoint);
			remoteEndPoint = (IPEndPoint)endPoint;
			// Copies only the received bytes, so the caller never holds the reused buffer. A
			// 172-byte datagram yields a 172-byte array.
			byte[] result = new byte[received];
			Buffer.BlockCopy(buffer, 0, result, 0, received);

			return result;
		}

		/// <summary>
		/// Sends a UDP datagram to a particular host represented by remoteEndPoint.
		/// </summary>
		/// <param name="dgram">An array of bytes that represents the datagram that
		/// will be sent to the host.</param>
		/// <param name="endPoint">An IPEndPoint object that specifies a host and
		/// a port that will receive the message.</param>
		/// <returns>The number of bytes that was sent to the remote host.</returns>
		public int Send(byte[] dgram, IPEndPoint endPoint)
		{
			if(null == dgram) {
				throw new ArgumentNullException("dgram");
			}
			if(null == endPoint) {
				throw new ArgumentNullException("endPoint");
			}
			if(isDisposed){ 
				throw new ObjectDisposedException("RAUdpClient");
			}

			int sent = 0;

			// Send failures are logged and reported as 0 bytes sent, never thrown. Callers must
			// check the return value.
			try {
				sent = socket.SendTo(dgram, endPoint);
			} catch(Exception e) {
				Logger.Write(2, "Exception while sending: {0}", e);
			}
			return sent;
		}

		/// <summary>
		/// Sends a UDP datagram to the host given to Connect.
		/// </summary>
		/// <param name="dgram">An array of bytes that represents the datagram that
		/// will be sent to the host.</param>
		/// <returns>The number of bytes that was sent to the remote host.</returns>
		public int Send(byte[] dgram) {
			if(null == dgram) {
				throw new ArgumentNullException("dgram");
			}
			if(isDisposed){ 
				throw new ObjectDisposedException("RAUdpClient");
			}

			int sent = 0;

			// Same rule as above: a failure, including a missing Connect, returns 0.
			try {
				sent = socket.Send(dgram);
			} catch(Exception e) {
				Logger.Write(2, "Exception while sending: {0}", e);
			}
			return sent;
		}

		/// <summary>
		/// Number of bytes availible to read from the network buffer.
		/// </summary>
		public int Available {
			get {
				return socket.Available;
			}
		}

		/// <summary>
		/// Closes the RAUdpClient.
		/// </summary>
		public void Close()
		{
			// Close and Dispose behave identically.
			Dispose();
		}

		/// <summary>
		/// Return the underlying socket handle. This is potentially unsafe.
		/// Provided for users that need to specify exact networking requirements.
		/// </summary>
		/// <value>Socket Handle</value>
		internal IntPtr UnsafeHandle {
			// RASocketEvent passes this handle to WSAEventSelect.
			get {
				return socket.Handle;
			}
		}

		/// <summary>
		/// Add Client property for times when we use UnsafeHandle ( SocketEvents)
		/// The only think we have to return is the LocalEndPoint
		/// </summary>
		internal ClientFakeClass Client {
			get {
				// Each call returns a new wrapper that holds the endpoint given to Bind.
				return new ClientFakeClass(this.localEndpoint);
			}
		}
		internal class ClientFakeClass {
			IPEndPoint endpoint;
			public ClientFakeClass(IPEndPoint ep) {
				endpoint = ep;
			}
			public IPEndPoint LocalEndPoint {
				get {
					return endpoint;
				}
			}
		}
		#region IDisposable-Functions

		/// <summary>
		/// Single method for disposing.
		/// </summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Protected method for disposing.
		/// </summary>
		/// <param name="disposing">if we are already disposing or not</param>
		protected virtual void Dispose(bool disposing) {
			Logger.Write(2, "Disposing socket {0}", socket);
			// Repeated calls still log, but only the first changes state and closes the socket.
			if(isDisposed) return;
			isDisposed = true;
			if(disposing) {
				socket.Close();
			}
		}

		/// <summary>
		/// Destruct this object.
		/// </summary>
		~RAUdpClient() {
			Dispose(false);
		}
		#endregion
	}

}
