/* -*- Mode: C; tab-width: 8; indent-tabs-mode: t; c-basic-offset: 8 -*- */

using System;
using System.Threading;

namespace SymeZa.AirTunes.Client.IPNetworking {

	/// <summary>
	/// This is a SyncCloseSignaler for sync connections
	/// </summary>
	internal class SyncCloseSignaler : ICloseSignaler, IDisposable {
		/// <summary>
		/// The shared SyncCloseSignaler for all  SyncExceptionHandling objects.
		/// </summary>
		static private SyncCloseSignaler mSharedSignaler = new SyncCloseSignaler();

		/// <summary>
		/// Handlers that are called when a close is signalled.
		/// </summary>
		private EventHandler mWasSignalled;
		public event EventHandler WasSignalled {
			// Synchronized on an instance accessor locks on this, so add and remove on one
			// signaler never interleave.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {
				mWasSignalled += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {
				mWasSignalled -= value;
			}
		}

		/// <summary>
		/// Should we close the task or is everything happy.
		/// </summary>
		bool mShouldClose = false;

		/// <summary>
		/// Set when a close is signalled, so that waiting operations return.
		/// </summary>
		private EventWaitHandle mStoppingEvent = new EventWaitHandle(false, EventResetMode.ManualReset);


		/// <summary>
		/// This class does not need a public constructor.
		/// </summary>
		SyncCloseSignaler() {}

		/// <summary>
		/// Return the SyncCloseSignaler that is shared. Used in nearly all cases.
		/// </summary>
		public static SyncCloseSignaler SharedSignaler {
			get {return mSharedSignaler;}
		}

		/// <summary>
		/// Return a new SyncCloseSignaler object for special situations where we do not want to kill every other running Thread
		/// </summary>
		/// <returns>new SyncCloseSignaler object</returns>
		public static SyncCloseSignaler NewSignaler() {
			// A separate instance has its own event, so signalling it wakes only waits made on it,
			// not waits on the shared signaler.
			return new SyncCloseSignaler();
		}

		/// <summary>
		/// Wait on asyncronous operations and possibly the Disconnect event. If the Disconnect event happens here
		/// we throw an SynClosedException.
		/// </summary>
		/// <param name="ar">IAsyncResult to wait on</param>
		/// <param name="more">additional IAsyncResults to wait on</param>
		/// <returns>0 if ar completed, otherwise 1 plus the index of the completed IAsyncResult in more.</returns>
		public int WaitOnAsyncResult(IAsyncResult ar, params IAsyncResult[] more) {
			// Slot 0 is the stopping event, slot 1 is ar and slots 2 onward are more. With two
			// extra results the array holds four handles. WaitAny accepts at most 64 handles, so
			// more may hold at most 62.
			System.Threading.WaitHandle[] waitOnHandle = new System.Threading.WaitHandle[more.Length+2];
			waitOnHandle[0] = mStoppingEvent;
			waitOnHandle[1] = ar.AsyncWaitHandle;
			for(int i = 0;i < more.Length;++i) {
				waitOnHandle[2+i] = more[i].AsyncWaitHandle;
			}
			// WaitAny returns the lowest signalled index, so a close takes priority over
			// operations that completed at the same moment.
			int which = WaitHandle.WaitAny(waitOnHandle);
			if(0 == which) { // this was the mStoppingEvent handle
				throw new SyncClosedException();
			} else {
				// Shifts past the stopping event. Index 1 (ar) returns 0, and index 2 (more[0])
				// returns 1.
				return which-1;
			}
		}

		/// <summary>
		/// Wait on asyncronous operations and possibly the Disconnect event. If the Disconnect event happens here
		/// we throw an SynClosedException.
		/// </summary>
		/// <param name="ar">IAsyncResult to wait on</param>
		public void WaitOnAsyncResult(IAsyncResult ar) {
			// An empty array leaves only the stopping event and ar, so the result can only be 0
			// and is dropped.
			WaitOnAsyncResult(ar, new IAsyncResult[0]);
		}

		/// <summary>
		/// Wait for millisecond Time or the Disconnect event
		/// </summary>
		/// <param name="milliseconds">Time to wait</param>
		public void WaitForTimeout(int milliseconds) {
			System.Threading.WaitHandle[] waitOnHandle = new System.Threading.WaitHandle[1];
			waitOnHandle[0] = mStoppingEvent;
			// On timeout WaitAny returns WaitHandle.WaitTimeout, not 0, so the method returns
			// normally. Only a close throws.
			int which = WaitHandle.WaitAny(waitOnHandle, milliseconds, /*exitContext=*/true);
			if(0 == which) { // this was the mStoppingEvent handle
				throw new SyncClosedException();
			}
		}


		/// <summary>
		/// Signal the client that he shoudl stop his actions because we are in the process of closing.
		/// This is normally only called by the client processor and read in the client thread
		/// </summary>
		public void SignalClose() {
			Logger.Write("SyncCloseSignaler sending SignalClose()");
			// The flag is set before the event, so threads woken by it already read ShouldClose as
			// true.
			mShouldClose = true;
			mStoppingEvent.Set();
			// Handlers run on the calling thread after waiters have been released.
			if(null != mWasSignalled) {
				mWasSignalled(this, null);
			}
		}

		/// <summary>
		/// Unsignal the signaler so that we can complete tasks once again.
		/// This is normaly only called by the client thread.
		/// </summary>
		public void Reset() {
			// Clears both the flag and the event. On the shared signaler this lets every user's
			// waits block again.
			mShouldClose = false;
			mStoppingEvent.Reset();
		}


		/// <summary>
		/// Should close.
		/// If True the thread should finish what it is doing and exit the thread instead of
		/// spawning new operations.
		/// </summary>
		public bool ShouldClose {
			get {
				return mShouldClose;
			}
		}

		#region Some Async Callbacks for various Services.

		#region We do sometimes not need async callbacks because we read and write in the same thread.
		
		/// <summary>
		/// This is a BeginRead or BeginWrite AsyncCallback that does nothing
		/// </summary>
		/// <param name="ar">IAsyncResult of the read or write</param>
		static public void NothingAsyncCb(IAsyncResult ar) {/*  nothing must be done */}
		#endregion

		#endregion

		#region IDisposable-Functions

		/// <summary>
		/// Single method for disposing
		/// </summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Protectedmethod for disposing
		/// </summary>
		/// <param name="disposing">if we are already disposing</param>
		protected virtual void Dispose(bool disposing) {
			// The finalizer path skips the event, since other managed objects may already be
			// finalized.
			if (disposing) {
				mStoppingEvent.Dispose();
			}

		}
		
		/// <summary>
		/// Destruct this object
		/// </summary>
		~SyncCloseSignaler() {
			Dispose(false);
		}

		#endregion
	}
}
