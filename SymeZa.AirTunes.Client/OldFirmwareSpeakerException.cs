/*
 * Reports that a named AirPort Express cannot be used until its firmware is updated. The speaker
 * constructor puts the speaker's Name into both texts with the invariant culture, while the
 * message-and-inner constructor shows the caller's message under a generic heading.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.AirTunes.Client
{
	/// <summary>
	/// Exception that denotes an AirPort Express that should be updated to a newer firmware version.
	/// </summary>
	[Serializable]
	public class OldFirmwareSpeakerException : SpeakerException
	{
		/// <summary>
		/// The speaker must not be null, since its Name fills both texts; for a speaker named
		/// Kitchen, ShortMessage reads: Unable to connect to "Kitchen".
		/// </summary>
		public OldFirmwareSpeakerException(Speaker speaker)
			: base(speaker)
		{
			ShortMessage = String.Format(CultureInfo.InvariantCulture, "Unable to connect to \"{0}\"", speaker.Name);
			Information = String.Format(CultureInfo.InvariantCulture, "The firmware on the \"{0}\" Airport Express is out of date, preventing Airfoil from connecting.", speaker.Name);
		}

		public OldFirmwareSpeakerException() : base() {}
		public OldFirmwareSpeakerException(string message) : base(message) {}

		/// <summary>
		/// Keeps the inner exception as the cause and shows the message as the user-facing detail.
		/// </summary>
		public OldFirmwareSpeakerException(string message, Exception innerException)
			:base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}

		protected OldFirmwareSpeakerException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}
	}
}
