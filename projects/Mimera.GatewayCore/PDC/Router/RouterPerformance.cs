// Mimera.GatewayCore.PDC.Router.RouterPerformance.cs

using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;
using Mimera.GatewayCore.Api.PersistentStorage;
using Mimera.GatewayCore.Api.Queue;
using Mimera.GatewayCore.Api.Router;

namespace Mimera.GatewayCore.PDC.Router
{
    /// <summary>
    /// Collects timing samples from routed messages and publishes throughput figures for one
    /// monitored supplier into a shared memory-mapped region. InitializePerformanceRun must be
    /// called first to supply the mapped file, because StartPerformanceRun refuses to start without
    /// it, and both act only when IsConfiguredPerformanceRun is set. Producers call AttachMessage,
    /// which queues the message and releases the semaphore once. A single background task started
    /// by StartPerformanceRun waits on that semaphore, drains the queue and updates the supplier's
    /// timestamp counters. StopPerformanceRun clears the run flag and releases the semaphore so the
    /// waiting worker wakes and leaves its loop, and Dispose waits for that worker before disposing
    /// the semaphore.
    /// </summary>
    public sealed class RouterPerformance : IGatewayCorePerformance, IDisposable
    {
        private object DisposeLock { get; } = new object();

        private MemoryMappedFile mMappedFile;

		private MemoryMappedFileAccess mMappedFileAccess;

		private long mMappedOffset;

		private long mMappedSize;

		private ISupplier mMonitoredQueue;

		/// <summary>
		/// Counts queued messages plus stop signals; each release lets the worker pass one WaitOne.
		/// </summary>
		private readonly Semaphore mWriterSemaphore;

		private readonly ConcurrentQueue<Object> mWriterQueue;

		private bool mIsStartedPerformanceRun;

		private Task mRunTask;

		private bool mDisposed;

		public RouterPerformance()
		{
			mWriterQueue = new ConcurrentQueue<Object>();
			mWriterSemaphore = new Semaphore(0, Int32.MaxValue);
		}

		public bool IsConfiguredPerformanceRun { get; set; }

		public int NumberOfPerformanceRunPoints { get; set; }

		public void InitializePerformanceRun(MemoryMappedFile mappedFile, long offset, long size, MemoryMappedFileAccess access)
		{
			if (!IsConfiguredPerformanceRun || mIsStartedPerformanceRun)
			{
				return;
			}

			mMappedFile = mappedFile;
			mMappedOffset = offset;
			mMappedSize = size;
			mMappedFileAccess = access;
			mIsStartedPerformanceRun = default;
		}

		public void StartPerformanceRun(ISupplier queue)
		{
			if (!IsConfiguredPerformanceRun || mIsStartedPerformanceRun)
			{
				return;
			}

            if (queue == null || queue.IsPerformanceRunEnabled == false || queue.TimestampIdentity == null || mMappedFile == null) return;
            
			mMonitoredQueue = queue;
			mIsStartedPerformanceRun = true;
			mRunTask = Task.Run(() => Runnable());
		}

		public void StopPerformanceRun()
		{
			if (!IsConfiguredPerformanceRun || !mIsStartedPerformanceRun)
			{
				return;
			}

			mIsStartedPerformanceRun = default;
			// Without this release, a worker blocked in WaitOne would never wake to see the
			// cleared flag.
			mWriterSemaphore.Release();
		}

		public void AttachMessage(IGatewayCoreMessage message)
		{
			if (!IsConfiguredPerformanceRun || !mIsStartedPerformanceRun)
			{
				return;
			}

			mWriterQueue.Enqueue(message);
			mWriterSemaphore.Release();
		}

		private IGatewayCoreMessage DetachMessage()
		{
			if(!IsConfiguredPerformanceRun || !mIsStartedPerformanceRun)
			{
				return null;
			}

			// Blocks until a message or a stop signal arrives; after a stop signal the queue may
			// be empty, so null is returned and the loop in Runnable goes back to check the run
			// flag.
			mWriterSemaphore.WaitOne();
			return mWriterQueue.TryDequeue(out var message) ? (IGatewayCoreMessage)message : null;
		}

		private void Runnable()
		{
            if (mMappedFile == null || mMonitoredQueue.TimestampIdentity == null) return;
            
            using (var writer = mMappedFile.CreateViewAccessor(mMappedOffset, mMappedSize, mMappedFileAccess))
			{
				var index = 0;
				while (mIsStartedPerformanceRun)
				{
					var message = DetachMessage();
					if(message == null)
                    {
						continue;
                    }
					if(!mMonitoredQueue.TimestampStart.HasValue)
					{
						mMonitoredQueue.TimestampStart = message.GatewayCoreMessageSent;
					}

					if (!mMonitoredQueue.TimestampLast.HasValue || mMonitoredQueue.TimestampLast < message.GatewayCoreMessageReceived)
                    {
						mMonitoredQueue.TimestampLast = message.GatewayCoreMessageReceived;
                    }

					mMonitoredQueue.TimestampCount++;
					// Only every TimestampModulus-th message produces a sample; the others only
					// widen the window between the start and last timestamps.
					if (mMonitoredQueue.TimestampCount % mMonitoredQueue.TimestampModulus != 0)
					{
						continue;
					}

					mMonitoredQueue.TimestampCount = default;
                    if (mMonitoredQueue.TimestampLast.HasValue && mMonitoredQueue.TimestampStart.HasValue)
                    {
                        var difference = mMonitoredQueue.TimestampLast.Value - mMonitoredQueue.TimestampStart.Value;
                        mMonitoredQueue.TimestampStart = default;
                        mMonitoredQueue.TimestampLast = default;

                        // The rate is TimestampModulus times Stopwatch.Frequency divided by the
                        // window width: a modulus of 100, a frequency of 10,000,000 and a
                        // difference of 50,000 give 20,000.
                        mMonitoredQueue.TimestampValue = (int)(mMonitoredQueue.TimestampModulus * Stopwatch.Frequency /
                                                               difference);
                        if (mMonitoredQueue.TimestampPeekValue < mMonitoredQueue.TimestampValue)
                        {
                            mMonitoredQueue.TimestampPeekValue = mMonitoredQueue.TimestampValue;
                        }

                        var position = 0L;
                        ++index;

                        // The index wraps from NumberOfPerformanceRunPoints back to 1, so with a
                        // value of 5 the written sequence is 1, 2, 3, 4, 1, 2 and so on, and 5 is
                        // never written.
                        if (index % NumberOfPerformanceRunPoints == 0)
                        {
                            index = 1;
                        }

                        // Each sample overwrites the same seven values at 4-byte steps from offset
                        // 0 of the view: identity, index, supplier peek count, current count, peak
                        // rate, latest rate and pending writer-queue length.
                        writer.Write(position, mMonitoredQueue.TimestampIdentity?? 0);
                        position += sizeof(int);
                        writer.Write(position, index);
                        position += sizeof(int);
                        writer.Write(position, mMonitoredQueue.PeekCount);
                        position += sizeof(int);
                        writer.Write(position, mMonitoredQueue.Count());
                        position += sizeof(int);
                        writer.Write(position, mMonitoredQueue.TimestampPeekValue);
                        position += sizeof(int);
                        writer.Write(position, mMonitoredQueue.TimestampValue);
                        position += sizeof(int);
                        writer.Write(position, mWriterQueue.Count);
                    }
                }
			}
		}

		private bool IsDisposed
		{
			get
			{
				lock (DisposeLock)
				{
					return mDisposed;
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~RouterPerformance()
		{
			Dispose(false);
		}

		private void Dispose(bool disposing)
		{
			lock (DisposeLock)
			{
				// IsDisposed takes DisposeLock again; Monitor locks are reentrant on the same
				// thread, so this does not block.
				if (!IsDisposed)
				{
					if (disposing)
					{
						StopPerformanceRun();
						// waits without throwing what a failed worker threw, which went unobserved before
						if (mRunTask != null) Task.WaitAny(mRunTask);
						// The semaphore is disposed only on the explicit path, and only after the
						// worker has finished waiting on it.
						mWriterSemaphore.Dispose();
					}

					mDisposed = true;
				}
			}
		}
	}
}
