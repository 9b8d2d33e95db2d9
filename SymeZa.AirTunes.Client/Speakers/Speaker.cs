using System;
using System.Collections.Generic;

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

namespace SymeZa.AirTunes.Client.Speakers
{
	public enum SpeakerState
	{
		Disconnected,
		WaitingForConnect,
		Connected,
		WaitingForDisconnect
	}

	public enum SpeakerType
	{
		Remote,
		Local
	}

	public enum SpeakerAuthorizationType
	{
		None,
		Password
	}

	/// <summary>
	/// Where a speaker's audio comes out, as its Audio-Jack-Status reports it.
	/// </summary>
	public enum SpeakerOutputType
	{
		Unknown,
		Analog,
		Digital,
		Disconnected
	}

	/// <summary>
	/// One place the sender's audio can go: this computer or a speaker on the network.
	/// </summary>
	public abstract class Speaker : IDisposable
	{
		public event EventHandler<SpeakerStateDidChangeEventArgs> SpeakerStateDidChange;
		public event EventHandler<SpeakerDidReceiveErrorEventArgs> SpeakerDidReceiveError;
		public event EventHandler<SpeakerRequestsPasswordEventArgs> SpeakerRequestsPassword;

		public abstract string Name { get; }
		public abstract System.Drawing.Image Icon { get; }
		public abstract string MacAddress { get; }
		public abstract SpeakerType SpeakerType { get; }
		public abstract SpeakerState State { get; }
		public abstract SpeakerAuthorizationType AuthorizationType { get; }
		public abstract SpeakerOutputType OutputType { get; }
		public abstract float Volume { get; set; }
		public abstract bool Muted { get; set; }

		public abstract void Connect();
		public abstract void Connect(string password);
		public abstract void Disconnect();
		public abstract void DisconnectNow();
		public abstract void Flush();
		public abstract void ResetAudioPlayer(ISyncedAudioPlayerFactory playerFactory);

		/// <summary>
		/// Takes one buffer of the sender's audio, both as samples and as the RTP packets made of
		/// it; timestamp is the RTP timestamp at its end.
		/// </summary>
		internal abstract void ProcessAudio(short[] data, IList<Rtp.RtpPacket> packetList, ulong timestamp, ushort seqNum);

		public override string ToString()
		{
			return Name;
		}

		protected void OnSpeakerStateDidChange()
		{
			EventHandler<SpeakerStateDidChangeEventArgs> handler = SpeakerStateDidChange;
			if (handler != null)
			{
				handler(this, new SpeakerStateDidChangeEventArgs(State));
			}
		}

		protected void OnSpeakerDidReceiveError(Exception e)
		{
			EventHandler<SpeakerDidReceiveErrorEventArgs> handler = SpeakerDidReceiveError;
			if (handler != null)
			{
				handler(this, new SpeakerDidReceiveErrorEventArgs(e));
			}
		}

		/// <summary>
		/// Asks the user for the speaker's password; lastPassword is the one just refused, or null.
		/// Returns null when there is nobody to ask or the user cancelled.
		/// </summary>
		protected string OnSpeakerRequestsPassword(string lastPassword)
		{
			EventHandler<SpeakerRequestsPasswordEventArgs> handler = SpeakerRequestsPassword;
			if (handler == null)
			{
				return null;
			}

			Logger.Write("{0} asks for a password{1}", Name, lastPassword == null ? "" : " again");
			SpeakerRequestsPasswordEventArgs args = new SpeakerRequestsPasswordEventArgs();
			handler(this, args);
			return args.Password;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			SpeakerStateDidChange = null;
			SpeakerDidReceiveError = null;
			SpeakerRequestsPassword = null;
		}
	}
}
