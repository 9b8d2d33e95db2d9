using System;
using System.Collections.Generic;
using System.Threading;

namespace SymeZa.AirTunes.Client.Utils
{
    /// <summary>
    /// Runs queued delegates one at a time, in enqueue order, on one lazily started background
    /// thread.
    /// </summary>
    internal class CommandThread
    {
        class Command
        {
            public readonly Delegate Delegate;
            public readonly object[] Args;
            public Command(Delegate d, object[] a)
            {
                Delegate = d;
                Args = a;
            }
        }

        private Thread mCommandThread = null;
        /// <summary>
        /// Holds 1 while a worker is considered running. It changes only through Interlocked, so
        /// exactly one caller creates the thread or terminates it.
        /// </summary>
        private int mCommandThreadCreated = 0;
        private Queue<Command> mCommandQueue = new Queue<Command>();
        /// <summary>
        /// -1 ms makes Join wait indefinitely, so the force branch in Terminate runs only after a
        /// finite timeout has been set.
        /// </summary>
        private TimeSpan mThreadTimeout = TimeSpan.FromMilliseconds(-1);
        private object mOwner = null;

        public CommandThread()
        {
        }

        public CommandThread(object owner)
        {
            mOwner = owner;
        }

        private void CreateThreadIfNeeded()
        {
            //If we changed mCommandThreadCreated to 1 (it was 0) we should create the thread
            if (Interlocked.CompareExchange(ref mCommandThreadCreated,1,0) == 0)
            {
                Thread oldThread = mCommandThread;
                if (oldThread != null)
                {
                    Logger.Write("Warning: creating command thread when one already exists {0}", oldThread.ManagedThreadId);
                }

                mCommandThread = new Thread(ThreadLoop);
                // A worker that Terminate is still stopping takes its stop signal and exits
                // before the new one starts, so only one worker runs the queue.
                if (oldThread != null && oldThread != Thread.CurrentThread)
                {
                    oldThread.Join();
                }
                mCommandThread.Start();
                Logger.Write("Created command thread {0} for {1}", mCommandThread.ManagedThreadId, mOwner);
            }
        }

        public void Terminate(bool force)
        {
            // Only the caller that flips the flag from 1 to 0 proceeds, so concurrent calls stop
            // the thread once.
            if (Interlocked.CompareExchange(ref mCommandThreadCreated, 0, 1) == 1)
            {
                // A command enqueued meanwhile may start a new worker; only this one is stopped.
                Thread thread = mCommandThread;
                Logger.Write("Terminating command thread {0}", thread.ManagedThreadId);
                // Pending commands are dropped first, so the worker reaches the sentinel without
                // running them.
                RemoveAllPending();
                // A null delegate is the stop signal that ThreadLoop checks for. Passing a null
                // delegate to EnqueueDelegate stops the worker the same way.
                Command finalCommand = new Command(null, null);
                lock (mCommandQueue)
                {
                    mCommandQueue.Enqueue(finalCommand);
                    Monitor.Pulse(mCommandQueue);
                }

                bool didJoin = thread.Join(mThreadTimeout);
                if (!didJoin)
                {
                    /* thread was hanging, terminate it.     */
                    /* if thread is stuck in a sleep/wait call, then it 
                       might not return if we just call abort, so interrupt it instead */
                    if (force)
                    {
                        if (thread.ThreadState == ThreadState.WaitSleepJoin)
                        {
                            thread.Interrupt();
                        }
                        else
                        {
                            thread.Abort();
                        }
                    }
                }
                Interlocked.CompareExchange(ref mCommandThread, null, thread);
            }
            else
            {
                Logger.Write("Not terminating command thread, already terminated");
            }
        }

        /// <summary>
        /// Starts the worker on first use. The args go to DynamicInvoke, so their count and types
        /// must match the delegate.
        /// </summary>
        public void EnqueueDelegate(Delegate d, object[] args)
        {
            CreateThreadIfNeeded();
            Command command = new Command(d, args);
            lock (mCommandQueue)
            {
                mCommandQueue.Enqueue(command);
                Monitor.Pulse(mCommandQueue);
            }
        }

        public void RemoveAllPending()
        {
            lock (mCommandQueue) 
            {
                while (mCommandQueue.Count > 0) 
                {
                    mCommandQueue.Dequeue(); 
                }
            }
        }

        public TimeSpan ThreadTerminateTimeout
        {
            get { return mThreadTimeout; }
            set { mThreadTimeout = value; }
        }

        private void ThreadLoop()
        {
            try
            {
                bool done = false;
                while (!done)
                {
                    Command nextCommand = null;
                    lock (mCommandQueue)
                    {
                        // The loop guards against waking with an empty queue. Wait releases the
                        // lock so that enqueuers can proceed.
                        while (mCommandQueue.Count == 0)
                        {
                            Monitor.Wait(mCommandQueue);
                        }
                        nextCommand = mCommandQueue.Dequeue();
                    }
                    if (nextCommand != null && nextCommand.Delegate != null)
                    {
                        try
                        {
                            // Runs outside the lock so that enqueuing is not blocked by a long
                            // command. DynamicInvoke wraps a thrown exception in
                            // TargetInvocationException, which is why InnerException is logged
                            // too.
                            nextCommand.Delegate.DynamicInvoke(nextCommand.Args);
                        }
                        catch (ThreadAbortException)
                        {
                            // Rethrown so that the general catch below does not swallow an abort.
                            throw;
                        }
                        catch (Exception x)
                        {
                            // Any other failure is logged, and the loop moves on to the next
                            // command.
                            Logger.Write("CommandThread Got an expcetion: {0}", x);
                            Logger.Write("CommandThread Inner: {0}", x.InnerException);
                        }
                    }
                    else
                    {
                        done = true; //Sentinal NULL value to kill thread
                    }
                }
            }
            catch (ThreadAbortException)
            {
                Thread.ResetAbort(); //in case we catch it in a catch statement, but want to exit the thread anyway
                // This skips the flag reset below. When the abort comes from Terminate, the flag
                // has already been set to 0 there.
                return;
            }
            //If we exit the run loop, mark thread as not created, unless a newer worker owns the flag
            if (mCommandThread == Thread.CurrentThread)
            {
                Interlocked.Exchange(ref mCommandThreadCreated, 0);
            }
            Logger.Write("Command thread {0} exiting", Thread.CurrentThread.ManagedThreadId);

        }
    }
}
