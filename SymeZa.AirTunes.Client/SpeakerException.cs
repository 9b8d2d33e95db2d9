/*
 * An exception for speaker failures that can carry a short title and a longer explanation apart
 * from its message; both survive binary serialization along with the rest of the exception.
 */
using System;
using System.Runtime.Serialization;

using SymeZa.AirTunes.Client.Speakers;

namespace SymeZa.AirTunes.Client
{
	/// <summary>
	/// A speaker error with a short title and a longer explanation for the user.
	/// </summary>
	[Serializable]
	public class SpeakerException : Exception
	{
		private string mShortMessage;
		private string mInformation;

		public SpeakerException() : base() {}

		public SpeakerException(string message) : base(message) {}

		public SpeakerException(string message, Exception innerException)
			: base(message, innerException) {}

		/// <summary>
		/// Uses the speaker's name as the message, or the default message when speaker is null.
		/// </summary>
		public SpeakerException(Speaker speaker)
			: base(speaker == null ? null : speaker.Name) {}

		/// <summary>
		/// Only this constructor, the serialization constructor and subclasses set ShortMessage and
		/// Information; the other constructors leave both null.
		/// </summary>
		public SpeakerException(string shortMessage, string information)
			: base(shortMessage + ": " + information)
		{
			mShortMessage = shortMessage;
			mInformation = information;
		}

		protected SpeakerException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// These names must match the ones GetObjectData writes, or deserialization fails.
			mShortMessage = info.GetString("ShortMessage");
			mInformation = info.GetString("Information");
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("ShortMessage", mShortMessage);
			info.AddValue("Information", mInformation);
		}

		public string ShortMessage
		{
			get { return mShortMessage; }
			protected set { mShortMessage = value; }
		}

		public string Information
		{
			get { return mInformation; }
			protected set { mInformation = value; }
		}
	}
}
