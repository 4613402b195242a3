using Mimera.GatewayCore.Api.Queue;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Mimera.GatewayCore.PDC.Queue
{
    /// <summary>
    /// Queue
    /// </summary>
    public class QueueListItem : IDeposit, ISupplier, IPerformance, IDisposable
    {
        /// <summary>
        /// Lock guarding the disposed flag
        /// </summary>
        private readonly object mDisposeLock = new object();

        /// <summary>
        /// Semaphore, used to hold consumers
        /// </summary>
        private readonly Semaphore mConsumerSemaphore;

        /// <summary>
        /// Lock used while adding to the queue.
        /// </summary>
        private readonly object mQueueWriteLock;

        /// <summary>
        /// Lock used while taking out of the queue.
        /// </summary>
        private readonly object mQueueReadLock;

        /// <summary>
        /// Identity of Time Stamp
        /// </summary>
        public int? TimestampIdentity { get; set; }

        /// <summary>
        /// The start time of the Time Stamp
        /// </summary>
        public long? TimestampStart { get; set; }

        /// <summary>
        /// The last time of the Time Stamp
        /// </summary>
        public long? TimestampLast { get; set; }

        /// <summary>
        /// The item count for Time Stamp
        /// </summary>
        public long TimestampCount { get; set; }

        /// <summary>
        /// The modulus for Time Stamp
        /// </summary>
        public long TimestampModulus { get; set; }

        /// <summary>
        /// The Time Stamp value
        /// </summary>
        public int TimestampValue { get; set; }

        /// <summary>
        /// The peek value of Time Stamp
        /// </summary>
        public int TimestampPeekValue { get; set; }

        /// <summary>
        /// The flag of disposed
        /// </summary>
        private bool mDisposed;

        /// <summary>
        /// The queue
        /// </summary>
        private readonly ConcurrentQueue<object> mQueue;

        /// <summary>
        /// The Name
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// The GUID
        /// </summary>
        public string GUID { get; internal set; }

        /// <summary>
        /// The type is Stream or Block
        /// </summary>
        public QueueType Type { get; internal set; }

        /// <summary>
        /// The channel
        /// </summary>
        public string Channel { get; internal set; }

        /// <summary>
        /// The capacity
        /// </summary>
        public string Capacity { get; internal set; }

        /// <summary>
        /// The peek count
        /// </summary>
        public int PeekCount { get; internal set; }

        /// <summary>
        /// The warning level
        /// </summary>
        public string WarningLevel { get; internal set; }

        /// <summary>
        /// The error level
        /// </summary>
        public string ErrorLevel { get; internal set; }

        /// <summary>
        /// The close flag.
        /// </summary>
        public bool IsClosed { get { return this.IsDisposed; } }

        /// <summary>
        /// The owner
        /// </summary>
        public string Owner { get; internal set; }

        /// <summary>
        /// The clients
        /// </summary>
        public IList<String> Clients { get; internal set; }

        /// <summary>
        /// The flag of deployment queue
        /// </summary>
        public bool IsDeploymentQueue { get; internal set; }

        /// <summary>
        /// The flag of monitoring queue items
        /// </summary>
        public bool Monitoring { get; internal set; }

        /// <summary>
        /// The routing type
        /// </summary>
        public RoutingType Routing { get; internal set; }

        /// <summary>
        /// The flag of the performance run is enabled.
        /// </summary>
        public bool IsPerformanceRunEnabled { get; set; }

        /// <summary>
        /// Queue item
        /// </summary>
        public QueueListItem()
        {
            this.mQueue = new ConcurrentQueue<object>();
            // Counts items available to consumers. It starts at zero, so readers block until the
            // first put, and Release fails only after Int32.MaxValue unconsumed puts.
            this.mConsumerSemaphore = new Semaphore(0, Int32.MaxValue);
            this.Clients = new List<string>();

            // On a new instance these properties are always empty, so the defaults 1000, 800 and
            // 900 always apply until the creator overwrites them. They stay strings, but
            // QueueService parses WarningLevel and ErrorLevel with int.Parse, so they must hold
            // integers.
            if (String.IsNullOrEmpty(this.Capacity))
            {
                this.Capacity = "1000";
            }

            if (String.IsNullOrEmpty(this.WarningLevel))
            {
                this.WarningLevel = "800";
            }

            if (String.IsNullOrEmpty(this.ErrorLevel))
            {
                this.ErrorLevel = "900";
            }

            // Separate locks let a producer and a consumer work at the same time; the
            // ConcurrentQueue itself needs no lock.
            this.mQueueWriteLock = new Object();
            this.mQueueReadLock = new Object();
        }

        /// <summary>
        /// Check if the queue is disposed.
        /// </summary>
        private bool IsDisposed
        {
            get
            {
                lock (this.mDisposeLock)
                {
                    // Read under the lock so that a disposal on another thread is seen.
                    return this.mDisposed;
                }
            }
        }

        /// <summary>
        /// Enqueue the entry into the queue.
        /// </summary>
        /// <param name="data">queue item</param>
        public void PutToQueue(Object data)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(String.Format("This instance of {0} has already been disposed.", typeof(QueueListItem)));
            }

            lock (this.mQueueWriteLock)
            {
                this.mQueue.Enqueue(data);
                // PeekCount is a high-water mark of the queue length, updated under the write lock
                // so two puts cannot race on the maximum; lengths 3, 5, 2 leave it at 5.
                this.PeekCount = ((this.mQueue.Count > this.PeekCount) ? this.mQueue.Count : this.PeekCount);
            }

            // Released only after the item is enqueued, so a consumer woken by this permit finds
            // an item.
            mConsumerSemaphore.Release();
        }

        /// <summary>
        /// Clear
        /// </summary>
        public void Clear()
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(String.Format("This instance of {0} has already been disposed.", typeof(QueueListItem)));
            }

            lock (this.mQueueWriteLock)
            {
                // Clear holds only the write lock: puts wait, but consumers can still dequeue
                // meanwhile.
                while (this.mQueue.Count > 0)
                {
                    object arg;
                    this.mQueue.TryDequeue(out arg);
                    // Takes back one permit per removed item so the semaphore count stays matched
                    // to the queue length; a zero timeout never blocks.
                    this.mConsumerSemaphore.WaitOne(0);
                }

                // Resets the high-water mark as well as the contents.
                this.PeekCount = 0;
            }
        }

        /// <summary>
        /// Check if the queue is empty
        /// </summary>
        /// <returns>The value of empty or not</returns>
        public bool IsEmptyQueue()
        {
            return this.mQueue.IsEmpty;
        }

        /// <summary>
        /// The count of item in the queue
        /// </summary>
        /// <returns>The number of items in the queue</returns>
        public int Count()
        {
            return this.mQueue.Count;
        }

        /// <summary>
        /// Peek from Queue
        /// </summary>
        /// <returns>queue data of the TOP</returns>
        public object PeekFromQueue()
        {
            // Serialized with dequeues through the read lock; the returned item may still be taken
            // by a consumer once the lock is released. An empty queue gives null.
            lock (this.mQueueReadLock)
            {
                if (this.mQueue.TryPeek(out object arg))
                {
                    return arg;
                }
            }
            return null;
        }

        /// <summary>
        /// Get From Queue
        /// </summary>
        /// <returns>queue data</returns>
        public object GetFromQueue()
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(String.Format("This instance of {0} has already been disposed.", typeof(QueueListItem)));
            }

            // Blocks without limit until a put releases a permit.
            this.mConsumerSemaphore.WaitOne();
            lock (this.mQueueReadLock)
            {
                // Null is returned if the permit was granted but the queue is empty, as when Clear
                // removed the item after the wait.
                return (this.mQueue.TryDequeue(out object arg)) ? arg : null;
            }
        }

        /// <summary>
        /// Get From Queue
        /// </summary>
        /// <param name="timeout">waiting time</param>
        /// <returns>queue data</returns>
        public object GetFromQueue(int timeout)
        {
            if (this.IsDisposed)
            {
                throw new ObjectDisposedException(String.Format("This instance of {0} has already been disposed.", typeof(QueueListItem)));
            }

            // The timeout is in milliseconds; Timeout.Infinite (-1) waits forever.
            if (mConsumerSemaphore.WaitOne(timeout))
            {
                lock (this.mQueueReadLock)
                {
                    return (this.mQueue.TryDequeue(out object arg)) ? arg : null;
                }
            }
            else
            {
                // A timeout returns a boxed UInt32.MaxValue, not null, so callers detect a timeout
                // by comparing against that value.
                return UInt32.MaxValue;
            }
        }

        /// <summary>
        /// Free unmanaged resources
        /// </summary>
        /// <param name="disposing">To disable the managed resources to be disposede as well.</param>
        protected virtual void Dispose(bool disposing)
        {
            lock (this.mDisposeLock)
            {
                if (this.mDisposed == false)
                {
                    if (disposing)
                    {
                        // The semaphore is released only on explicit disposal; a call with
                        // disposing false just marks the instance disposed.
                        this.mConsumerSemaphore.Dispose();
                    }
                }
                // Set on every call, so repeated Dispose calls have no further effect and IsClosed
                // reports true.
                this.mDisposed = true;
            }
        }

        /// <summary>
        /// Object Destory and free unmanaged resources
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
