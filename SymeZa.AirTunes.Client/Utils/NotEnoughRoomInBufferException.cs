/*
 * Reports that a write to the ring buffer needs more free space than remains, and uses only the
 * standard Exception constructors with no extra state.
 */
using System;
using System.Runtime.Serialization;

namespace SymeZa.AirTunes.Client.Utils
{
	/// <summary>
	/// Exception that represents buffer overflow in <see cref="RingBuffer{T}"/>.
	/// </summary>
	[Serializable]
	public class NotEnoughRoomInBufferException : Exception
	{
		#region Constructors

		public NotEnoughRoomInBufferException()
			: base() {}

		public NotEnoughRoomInBufferException(string message)
			: base(message) {}

		public NotEnoughRoomInBufferException(string message, Exception innerException)
			: base(message, innerException) {}

		/// <summary>
		/// Lets the exception be rebuilt from serialized data, which matches the Serializable
		/// attribute on the class.
		/// </summary>
		protected NotEnoughRoomInBufferException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}

		#endregion
	}
}
