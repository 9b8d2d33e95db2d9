/*
 * Exception for an ended AirTunes network connection. UdpClientReader wraps IOException and
 * SocketException from a UDP receive in it, and RtspConnection's read loop stops and raises
 * ConnectionClosed when it catches one.
 */
using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	[Serializable()]
	public class AirTunesConnectionClosedException : Exception {
		public AirTunesConnectionClosedException() {
		}

		public AirTunesConnectionClosedException(string message) : base(message) {
		}

		public AirTunesConnectionClosedException(string message, Exception innerException) : base(message, innerException) {
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2229:ImplementSerializationConstructors")]
		protected AirTunesConnectionClosedException(SerializationInfo info, StreamingContext context) : base(info, context) {
		}
	}
}
