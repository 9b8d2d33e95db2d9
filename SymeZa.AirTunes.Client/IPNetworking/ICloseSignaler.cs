using System;

namespace SymeZa.AirTunes
{
	/// <summary>
	/// Lets blocking waits end early when a close is signalled; a wait that is cut short throws
	/// SyncClosedException.
	/// </summary>
	public interface ICloseSignaler
	{
		void WaitOnAsyncResult(IAsyncResult ar);
		void WaitForTimeout(int milliseconds);
		void SignalClose();
		void Reset();
		bool ShouldClose { get; }
	}
}
