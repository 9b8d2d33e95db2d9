/*
 * Lets blocking waits be cut short through one manual-reset event. SignalClose sets the event, and
 * every pending or later wait then throws SyncClosedException until Reset clears it.
 * UdpClientReader starts an asynchronous receive and waits on it here, and RtspConnection hands
 * the same signaler to its RtspReader.
 */
using System;
using SymeZa.AirTunes.Client;
using System.Threading;

namespace SymeZa.AirTunes.Server.IPNetworking
{
	internal class SyncCloseSignaler : ICloseSignaler, IDisposable
	{
		private EventWaitHandle mStoppingEvent = new EventWaitHandle(false, EventResetMode.ManualReset);
		private bool mShouldClose;

		public void WaitOnAsyncResult(IAsyncResult ar)
		{
			var waitHandles = new WaitHandle[] { mStoppingEvent, ar.AsyncWaitHandle };
			// WaitAny returns the lowest index among the signalled handles, so if a close and the
			// operation complete together, index 0 wins and the close is reported.
			int result = WaitHandle.WaitAny(waitHandles);
			if (result == 0)
				throw new SyncClosedException();
		}

		public void WaitForTimeout(int milliseconds)
		{
			var waitHandles = new WaitHandle[] { mStoppingEvent };
			// A timeout returns WaitHandle.WaitTimeout rather than 0, so the method just returns.
			int result = WaitHandle.WaitAny(waitHandles, milliseconds, true);
			if (result == 0)
				throw new SyncClosedException();
		}

		public void SignalClose()
		{
			mShouldClose = true;
			mStoppingEvent.Set();
		}

		public void Reset()
		{
			mShouldClose = false;
			mStoppingEvent.Reset();
		}

		public bool ShouldClose
		{
			get  { return mShouldClose; }
		}

		public static void NothingAsyncCb(IAsyncResult ar)
		{
			//do nothing
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
				mStoppingEvent.Dispose();
		}

		~SyncCloseSignaler() {
			Dispose(false);
		}
		#endregion
	}
}
