/*
 * Describes a speaker that could not be reached because a local firewall blocked the connection,
 * with a short heading and a longer explanation for the user. Both constructors that take a
 * speaker build the two texts from the speaker's Name with the invariant culture. The constructor
 * that takes a message and an inner exception puts the message under a generic "Speaker Error"
 * heading.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.AirTunes.Client
{
	/// <summary>
	/// Exception that denotes that a local firewall is blocking Airfoil.
	/// </summary>
	[Serializable]
	public class FirewallErrorSpeakerException : SpeakerException
	{
		/// <summary>
		/// The speaker must not be null, because its Name is read to build both texts.
		/// </summary>
		public FirewallErrorSpeakerException(Speaker speaker)
			:base(speaker)
		{
			ShortMessage = String.Format(CultureInfo.InvariantCulture, "Unable to connect to \"{0}\"", speaker.Name);
			Information = String.Format(CultureInfo.InvariantCulture, "A firewall prevented Airfoil from connecting to \"{0}\". Please allow Airfoil through your computer's firewall and try again.", speaker.Name);
		}

		/// <summary>
		/// The parameterless and message-only constructors set neither ShortMessage nor Information
		/// here.
		/// </summary>
		public FirewallErrorSpeakerException() : base() {}
		public FirewallErrorSpeakerException(string message) : base(message) {}

		public FirewallErrorSpeakerException(string message, Exception innerException)
			:base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}

		/// <summary>
		/// Null goes to the base as the message, so the user-facing text sits only in ShortMessage
		/// and Information, while the inner exception keeps the cause.
		/// </summary>
		public FirewallErrorSpeakerException(Speaker speaker, Exception innerException)
			: base(null, innerException)
		{
			ShortMessage = String.Format(CultureInfo.InvariantCulture, "Unable to connect to \"{0}\"", speaker.Name);
			Information = String.Format(CultureInfo.InvariantCulture, "A firewall prevented Airfoil from connecting to \"{0}\". Please allow Airfoil through your computer's firewall and try again.", speaker.Name);
		}

		protected FirewallErrorSpeakerException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}
	}
}
