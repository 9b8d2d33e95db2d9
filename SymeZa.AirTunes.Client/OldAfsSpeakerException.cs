/*
 * Signals that a remote Airfoil Speakers server is too old for this client, and carries a fixed
 * heading and upgrade advice.
 */
using System;
using System.Runtime.Serialization;

using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.AirTunes.Client
{
	/// <summary>
	/// Exception that denotes an Airfoil Speakers server that is out of date.
	/// </summary>
	[Serializable]
	public class OldAfsSpeakerException : SpeakerException
	{
		/// <summary>
		/// The speaker argument is not used, so the text passed to the base constructor names no
		/// speaker.
		/// </summary>
		public OldAfsSpeakerException(Speaker speaker)
			: base("Airfoil Speakers error", "The Airfoil Speakers version that you are trying to connect to is out of date and not compatible with this version of Airfoil. Please upgrade your copy of Airfoil Speakers.") {}
		
		public OldAfsSpeakerException() : base() {}
		public OldAfsSpeakerException(string message) : base(message) {}

		/// <summary>
		/// The caller's message becomes the Information text under a generic heading.
		/// </summary>
		public OldAfsSpeakerException(string message, Exception innerException)
			:base(message, innerException)
		{
			ShortMessage = "Speaker Error";
			Information = message;
		}

		protected OldAfsSpeakerException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}
	}
}
