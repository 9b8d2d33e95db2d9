/*
 * Error type for the synced audio player that adds no data of its own, so each constructor passes
 * straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes.Client.Speakers
{
	/// <summary>
	/// Exception thrown by <see cref="ISyncedAudioPlayer"/>.
	/// </summary>
	public class SyncedAudioPlayerException : Exception
	{
		public SyncedAudioPlayerException()
			: base() {}

		public SyncedAudioPlayerException(string message)
			: base(message) {}

		public SyncedAudioPlayerException(string message, Exception innerException)
			: base(message, innerException) {}

		public SyncedAudioPlayerException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}
	}
}
