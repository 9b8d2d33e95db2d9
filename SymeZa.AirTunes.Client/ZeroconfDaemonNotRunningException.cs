using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes.Client
{
	/// <summary>
	/// Exception that denotes that a required daemon process is not running.
	/// </summary>
	[Serializable]
	public class ZeroconfDaemonNotRunningException : Exception
	{
		#region Constructors

		/// <summary>
		/// Derives from Exception, not SpeakerException, so it carries no ShortMessage or
		/// Information and escapes catch blocks for SpeakerException.
		/// </summary>
		public ZeroconfDaemonNotRunningException()
			: base() {}

		public ZeroconfDaemonNotRunningException(string message)
			: base(message) {}

		public ZeroconfDaemonNotRunningException(string message, Exception innerException)
			: base(message, innerException) {}

		protected ZeroconfDaemonNotRunningException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}

		#endregion
	}
}
