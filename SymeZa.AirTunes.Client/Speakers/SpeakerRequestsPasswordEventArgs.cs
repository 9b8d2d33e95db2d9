/*
 * Event arguments holding one settable Password string, which stays null until a handler assigns
 * it.
 */
using System;

namespace SymeZa.AirTunes.Client.Speakers
{
	public sealed class SpeakerRequestsPasswordEventArgs : EventArgs
	{
		private string mPassword;

		public SpeakerRequestsPasswordEventArgs()
		{
		}

		public string Password
		{
			get
			{
				return mPassword;
			}
			set
			{
				mPassword = value;
			}
		}
	}
}
