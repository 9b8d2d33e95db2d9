/*
 * Marks a speaker that this client cannot stream to, and gives it a fixed heading and a message
 * naming the speaker. The message-and-inner constructor instead shows the caller's message under a
 * generic heading.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.AirTunes.Client
{
	/// <summary>
	/// Exception that denotes an AirPort Express that's just too old and
	/// and difficult to support.
	/// </summary>
	[Serializable]
	public class UnsupportedAudioFormatException : SpeakerException
	{
		/// <summary>
		/// Unlike the other speaker constructors, the heading here is a fixed string and does not
		/// contain the speaker's name, so only Information reads speaker.Name, which therefore must
		/// not be null.
		/// </summary>
		public UnsupportedAudioFormatException(Speaker speaker)
			:base(speaker)
		{
			ShortMessage = "Could Not Connect To Remote Speaker";
			Information = String.Format(CultureInfo.InvariantCulture, "This version of Airfoil is not compatible with \"{0}\"", speaker.Name);
		}

		public UnsupportedAudioFormatException() : base() {}
		public UnsupportedAudioFormatException(string message) : base(message) {}

		public UnsupportedAudioFormatException(string message, Exception innerException)
			:base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}

		protected UnsupportedAudioFormatException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}
	}
}
