/*
 * Declares the Winsock event calls as P/Invoke entry points: create an event, tie it to a socket's
 * read readiness, set, reset or close it, and wait on events with a timeout.
 */
using System;
using System.Runtime.InteropServices;

namespace SymeZa.AirTunes.Client.IPNetworking
{
	/// <summary>
	/// The Winsock event calls RASocketEvent makes.
	/// </summary>
	static class WS2_32
	{
		/// <summary>
		/// What the wait call returns when its timeout passes with no event signalled.
		/// </summary>
		public const int WSA_WAIT_TIMEOUT = 0x102;

		[Flags]
		public enum FDNetworkEvents : int
		{
			/// <summary>
			/// The values are bit flags that can be OR-ed; FD_READ signals the event when data can
			/// be read.
			/// </summary>
			FD_READ = 1
		}

		[DllImport("ws2_32.dll", SetLastError = true)]
		public static extern IntPtr WSACreateEvent();

		[DllImport("ws2_32.dll")]
		public static extern int WSAGetLastError();

		[DllImport("ws2_32.dll", SetLastError = true)]
		public static extern int WSAEventSelect(IntPtr socket, IntPtr eventHandle, FDNetworkEvents networkEvents);

		[DllImport("ws2_32.dll", SetLastError = true)]
		public static extern bool WSASetEvent(IntPtr eventHandle);

		[DllImport("ws2_32.dll", SetLastError = true)]
		public static extern bool WSAResetEvent(IntPtr eventHandle);

		[DllImport("ws2_32.dll", SetLastError = true)]
		public static extern bool WSACloseEvent(IntPtr eventHandle);

		[DllImport("ws2_32.dll", SetLastError = true)]
		public static extern int WSAWaitForMultipleEvents(UInt32 count, IntPtr[] events, bool waitAll, UInt32 timeout, bool alertable);
	}
}
