using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes.Client
{
	/// <summary>
	/// Exception that denotes an error with Airfoil Speakers on the remote system.
	/// </summary>
	[Serializable]
	public class SyncClosedException : SpeakerException
	{
		/// <summary>
		/// Supplies a fixed message instead of leaving the base default.
		/// </summary>
		public SyncClosedException()
			: base("A SyncClosedException occurred.") {}
		
		public SyncClosedException(string message) : base(message) {}

		/// <summary>
		/// The message doubles as the user-facing explanation.
		/// </summary>
		public SyncClosedException(string message, Exception innerException)
			:base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}

		protected SyncClosedException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}
	}
}
