/* -*- Mode: C; tab-width: 8; indent-tabs-mode: t; c-basic-offset: 8 -*- */

using System;
using System.Net.Sockets;

namespace SymeZa.AirTunes.Client.IPNetworking
{
	/// <summary>
	/// Wraps a Winsock event object that can be signalled by socket activity.
	/// </summary>
	internal class RASocketEvent : IDisposable {
		/// <summary>
		/// Winsock event handle created in the constructor and closed in Dispose; Set, Reset and
		/// WaitAny all act on it.
		/// </summary>
		IntPtr eventHandle;
		bool isDisposed = false;

		public RASocketEvent() {
			isDisposed = false;
			eventHandle = WS2_32.WSACreateEvent();
			if(eventHandle == IntPtr.Zero) {
				throw new SocketException(WS2_32.WSAGetLastError());
			}
		}

		/// <summary>
		/// The event is tied to the socket for FD_READ, so it becomes signalled when data arrives;
		/// Winsock also switches the socket to non-blocking mode here.
		/// </summary>
		internal RASocketEvent(RAUdpClient udpClient) : this() {
			if(0 != WS2_32.WSAEventSelect(udpClient.UnsafeHandle, eventHandle, WS2_32.FDNetworkEvents.FD_READ)) {
				throw new SocketException(WS2_32.WSAGetLastError());
			}
		}

	
		public void Set() {
			if(isDisposed){ 
				throw new ObjectDisposedException("SocketEvent");
			}
			if(!WS2_32.WSASetEvent(eventHandle)) {
				throw new SocketException(WS2_32.WSAGetLastError());
			}
		}

		public void Reset() {
			if(isDisposed){ 
				throw new ObjectDisposedException("SocketEvent");
			}
			if(!WS2_32.WSAResetEvent(eventHandle)) {
				throw new SocketException(WS2_32.WSAGetLastError());
			}
		}
		
		/// <summary>
		/// Returns the index of the first signalled event, or WSA_WAIT_TIMEOUT; with three events
		/// where only the second is set, the result is 1.
		/// </summary>
		public static int WaitAny(RASocketEvent[] waitHandles, int millisecondsTimeout) {
			if(null == waitHandles) {
				throw new ArgumentNullException("waitHandles");
			}
			IntPtr[] handles = new IntPtr[waitHandles.Length];
			for(int i=0; i<waitHandles.Length; i++) {
				if(null == waitHandles[i]) {
					throw new ArgumentNullException(string.Format("waitHandles[{0}]", i));
				}
				handles[i] = waitHandles[i].eventHandle;
			}

			// fWaitAll is false, so the wait ends on any one event; a timeout of -1 casts to the
			// infinite wait value.
			int returned = WS2_32.WSAWaitForMultipleEvents((UInt32)handles.Length, handles, false, (UInt32)millisecondsTimeout, false);
			
			if(returned == WS2_32.WSA_WAIT_TIMEOUT) {
				return WS2_32.WSA_WAIT_TIMEOUT;
			}

			// Any result outside the timeout value and the valid indexes is a failure and throws.
			if(returned >= 0 && returned <= (handles.Length - 1)) {
				return returned;
			}
			else {
				throw new SocketException();
			}
		}

		#region IDisposable-Functions
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Protected method for disposing.
		/// </summary>
		/// <param name="disposing">if we are already disposing or not</param>
		protected virtual void Dispose(bool disposing) {
			if(isDisposed) return;
			isDisposed = true;
			// The handle is closed whether or not disposing is true, because it is unmanaged and
			// the finalizer path must release it too.
			WS2_32.WSACloseEvent(eventHandle);
		}

		/// <summary>
		/// Destruct this object.
		/// </summary>
		~RASocketEvent() {
			Dispose(false);
		}
		#endregion
	} // \class RASocketEvent
} // \namespace SymeZa.AirTunes.Client.IPNetworking
