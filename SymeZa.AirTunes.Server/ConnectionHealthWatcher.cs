using System;
using System.Threading;

namespace SymeZa.AirTunes.Server
{
	/// <summary>
	/// How well packets are arriving; a higher value is worse.
	/// </summary>
	public enum ConnectionHealth
	{
		Healthy = 0,
		Unhappy = 1,
		Dead = 2
	}

	internal delegate void HealthWatcherHealthChanged( ConnectionHealthWatcher watcher );

	/// <summary>
	/// Turns the time since the last packet into a health: unhappy after one interval without
	/// packets, dead after the other.
	/// </summary>
	internal class ConnectionHealthWatcher : IDisposable
	{
		private readonly TimeSpan mUnhappyInterval;
		private readonly TimeSpan mDeathInterval;
		private DateTime mLastPacket;
		private ConnectionHealth mHealth = ConnectionHealth.Healthy;
		private Timer mTimer;

		public event HealthWatcherHealthChanged HealthChanged;

		public ConnectionHealthWatcher( TimeSpan unhappyInterval, TimeSpan deathInterval )
		{
			mUnhappyInterval = unhappyInterval;
			mDeathInterval = deathInterval;
			mTimer = new Timer( Check );
		}

		public ConnectionHealth Health
		{
			get { return mHealth; }
		}

		public void Run()
		{
			NotePacketReceived();
			mTimer.Change( 100, 100 );
		}

		public void Stop()
		{
			mTimer.Change( Timeout.Infinite, Timeout.Infinite );
		}

		public void NotePacketReceived()
		{
			mLastPacket = DateTime.UtcNow;
		}

		private void Check( object state )
		{
			TimeSpan quiet = DateTime.UtcNow - mLastPacket;
			ConnectionHealth health = quiet > mDeathInterval ? ConnectionHealth.Dead :
				quiet > mUnhappyInterval ? ConnectionHealth.Unhappy : ConnectionHealth.Healthy;

			if ( health != mHealth )
			{
				mHealth = health;
				if ( HealthChanged != null )
				{
					HealthChanged( this );
				}
			}
		}

		public void Dispose()
		{
			mTimer.Dispose();
		}
	}
}
