/*
 * Runs queued callbacks on a fixed set of background threads sharing one FIFO queue under mLock.
 * QueueUserWorkItem enqueues an item, counts it as pending and wakes one worker. A worker runs the
 * item unless the stop event is set, then signals idle when the pending count reaches zero.
 * Dispose wakes all workers and joins them once they have drained the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JalviBex.AntiVirus.Utils;

namespace selsavio.ews
{
    /// <summary>
    /// A fixed number of worker threads running queued work items.
    /// Once the stop event is signaled, queued items are dropped instead of being run.
    /// </summary>
    internal class ManagedThreadPool : IDisposable
    {
        private object mLock = new object();
        private Queue<KeyValuePair<WaitCallback, object>> mQueue = new Queue<KeyValuePair<WaitCallback, object>>();
        private List<Thread> mThreads = new List<Thread>();
        private ManualResetEvent mStopEvent;
        private ManualResetEvent mIdleEvent = new ManualResetEvent(true);
        /// <summary>
        /// Counts items queued or still running, so idle is signaled only after the last callback
        /// returns.
        /// </summary>
        private int mPending = 0;
        private bool mDisposed = false;

        public ManagedThreadPool(int maxThreads, ManualResetEvent stopEvent)
        {
            mStopEvent = stopEvent;
            // A maxThreads of 0 or less still starts one worker.
            for (int i = 0; i < Math.Max(maxThreads, 1); i++)
            {
                Thread thread = new Thread(new ThreadStart(workerThreadStart));
                thread.IsBackground = true;
                mThreads.Add(thread);
                thread.Start();
            }
        }

        public void QueueUserWorkItem(WaitCallback callback, object state)
        {
            lock (mLock)
            {
                if (mDisposed)
                {
                    throw new ObjectDisposedException("ManagedThreadPool");
                }
                mQueue.Enqueue(new KeyValuePair<WaitCallback, object>(callback, state));
                mPending++;
                mIdleEvent.Reset();
                // One new item needs one worker, so only one waiter is woken.
                Monitor.Pulse(mLock);
            }
        }

        /// <summary>
        /// Waits until all queued work items are done
        /// </summary>
        public void WaitForIdle()
        {
            mIdleEvent.WaitOne();
        }

        private void workerThreadStart()
        {
            while (true)
            {
                KeyValuePair<WaitCallback, object> work;
                lock (mLock)
                {
                    while (mQueue.Count == 0 && !mDisposed)
                    {
                        Monitor.Wait(mLock);
                    }
                    // An empty queue here means Dispose was called, so a worker exits only after
                    // the queue is drained.
                    if (mQueue.Count == 0)
                    {
                        return;
                    }
                    work = mQueue.Dequeue();
                }

                try
                {
                    // WaitOne(0) polls without blocking; when the stop event is set the item is
                    // dropped but still counted as done.
                    if (mStopEvent == null || !mStopEvent.WaitOne(0))
                    {
                        work.Key(work.Value);
                    }
                }
                catch (Exception ex)
                {
                    FSTrace.Trace(FSTrace.SEVR_ERR, "ManagedThreadPool work item Failed : {0}", ex.Message);
                }

                lock (mLock)
                {
                    // Reached even when the callback threw, since the exception is caught above.
                    if (--mPending == 0)
                    {
                        mIdleEvent.Set();
                    }
                }
            }
        }

        public void Dispose()
        {
            lock (mLock)
            {
                mDisposed = true;
                Monitor.PulseAll(mLock);
            }
            foreach (Thread thread in mThreads)
            {
                // Skipping the calling thread keeps a work item that disposes the pool from
                // joining itself.
                if (thread != Thread.CurrentThread)
                {
                    thread.Join();
                }
            }
        }
    }
}
