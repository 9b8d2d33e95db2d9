using System;

namespace SymeZa.AirTunes.Client.Speakers
{
	/// <summary>
	/// Carries the new state to handlers of a speaker state change.
	/// </summary>
	public sealed class SpeakerStateDidChangeEventArgs : EventArgs
	{
		public SpeakerStateDidChangeEventArgs(SpeakerState state)
		{
			this.mState = state;
		}
		
		private SpeakerState mState;
		
		public SpeakerState State
		{
			get
			{
				return this.mState;
			}
		}
	}
	
	/// <summary>
	/// Carries the exception to handlers of a speaker error.
	/// </summary>
	public sealed class SpeakerDidReceiveErrorEventArgs : EventArgs
	{
		public SpeakerDidReceiveErrorEventArgs(Exception e)
		{
			mException = e;
		}
		
		private Exception mException;
		
		public Exception Exception
		{
			get
			{
				return mException;
			}
		}
	}
}
