using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace Mimera.GatewayCore.GatewayLogger
{
    /// <summary>
    /// Class to generate customized ILogger.
    /// </summary>
    /// <remarks>
    /// Multiple independent loggers (separate classes using logger) 
    /// produce logs through independent queues. Multiple loggers 
    /// in single object (such as GatewayManager producing logs from 
    /// several threads) are handled by separate loggers will have their 
    /// own queue.
    /// </remarks>
    public class Logger : IDisposable
    {
        /// <summary>
        /// List contining log queues.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentQueue<LogQueueEntry>> mLogQueues = new ConcurrentDictionary<string, ConcurrentQueue<LogQueueEntry>>();

        /// <summary>
        /// Object to handle log filters
        /// </summary>
        private static readonly ILogFilter mLogFilter = new LogFilter();

        /// <summary>
        /// Configured log dir.
        /// </summary>
        public static string CustomLogDirectory = string.Empty;

        /// <summary>
        /// Log4Net wrapper object.
        /// </summary>
        private Log4NetWrapper mLog4NetWrapper = null;

        /// <summary>
        /// The run log name.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface", Justification = "Use string instead from generic interface.")]
        public const string RunLogName = "GatewayRunLogger";

        /// <summary>
        /// The core log name.
        /// </summary>       
        [SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface", Justification = "Use string instead from generic interface.")]
        public const string CoreLogName = "GatewayCoreLogger";

        /// <summary>
        /// Constant describing the Event log that the GatewayLogger works against.
        /// </summary>
        public const string GatewayCoreEventLog = "GatewayCoreEventLog";

        /// <summary>
        /// Lock object.
        /// </summary>
        private readonly object mLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="Logger"/> class.
        /// </summary>
        public Logger()
        {
            try
            {
                // Every Logger instance hands the same static queue dictionary to its own wrapper.
                mLog4NetWrapper = new Log4NetWrapper(mLogQueues);
                mLog4NetWrapper.Initialize(CustomLogDirectory);
            }
            catch (Exception ex)
            {
                // A failed wrapper setup is written to the Windows event log instead of being
                // rethrown.
                WriteToEventLog($"Failed to create {nameof(Logger)}", ex);
            }
        }
        private static void WriteToEventLog(string message, Exception exception)
        {
            // The source is registered under GatewayCoreEventLog on first use, which needs
            // administrative rights; later writes reuse the existing source.
            if (!EventLog.SourceExists(CoreLogName))
            {
                EventLog.CreateEventSource(CoreLogName, GatewayCoreEventLog);
            }

            EventLog.WriteEntry(CoreLogName, FormattableString.Invariant($"{message}, {exception}"), EventLogEntryType.Error);
        }

        /// <summary>
        /// Enables the log level for a LogCategory
        /// </summary>
        /// <param name="logCategory">Log Category to set log level for</param>
        /// <param name="logLevel">LogLevel to set</param>
        /// <returns>True if log level could be set for category. False in case of error in log level evaluation</returns>
        public static bool EnableLogLevel(string logCategory, LogLevel logLevel)
        {
            return mLogFilter.EnableLogLevel(logCategory, logLevel);
        }

        /// <summary>
        /// Removes a LogLevel setting for a category. Instead default cutoff log level will be used
        /// </summary>
        /// <param name="logCategory">Log Category to reset log level for</param>
        public static void ResetLogLevel(string logCategory)
        {
            // Null and empty names are ignored; a null key would make the dictionary lookup throw.
            if (String.IsNullOrEmpty(logCategory))
            {
                return;
            }
            mLogFilter.ResetLogLevel(logCategory);
            return;
        }

        /// <summary>
        /// Gets and Sets the Default Cutoff Log Level
        /// </summary>
        public static LogLevel DefaultLogLevel
        {
            get { return mLogFilter.DefaultLogLevel; }
            set { mLogFilter.DefaultLogLevel = value; }
        }

        /// <summary>
        /// Creates a properly configured ILogger instance for a category.
        /// </summary>
        /// <param name="category">Logger category as string. If null, invoking class name will 
        /// be used.</param>
        /// <returns>A configured ILogger instance</returns>
        public static ILogger CreateRunLogger(string category)
        {
            // A null category is passed on; that logger writes messages without a prefix and is
            // filtered by the default level only.
            return CreateLogger(RunLogName, category);
        }

        /// <summary>
        /// Creates a properly configured ILogger instance for a category.
        /// </summary>
        /// <param name="type">Logger category as class type. If null, invoking 
        /// class will be used.</param>
        /// <returns>A properly configured ILogger instance</returns>
        public static ILogger CreateRunLogger(Type type)
        {
            if (type is null)
            {
                // A null type falls back to the Logger class name, not the caller's. Type.Name has
                // no namespace, so equally named classes in different namespaces share one
                // category and its level setting.
                type = typeof(Logger);
            }

            return CreateLogger(RunLogName, type.Name);
        }

        /// <summary>
        /// Creates a properly configured ILogger instance for a category.
        /// </summary>
        /// <param name="category">Logger category as string. If null, invoking class name will 
        /// be used.</param>
        /// <returns>A configured ILogger instance</returns>
        public static ILogger CreateCoreLogger(string category)
        {
            return CreateLogger(CoreLogName, category);
        }

        /// <summary>
        /// Creates a properly configured ILogger instance for a category.
        /// </summary>
        /// <param name="type">Logger category as Type. If null, invoking class name will 
        /// be used.</param>
        /// <returns>A configured ILogger instance</returns>
        public static ILogger CreateCoreLogger(Type type)
        {
            if (type is null)
            {
                // Same null fallback and namespace-free category as CreateRunLogger(Type).
                type = typeof(Logger);
            }

            return CreateLogger(CoreLogName, type.Name);
        }

        /// <summary>
        /// Creates a logger with a custom name.
        /// </summary>
        /// <param name="loggerName">Log file name as a string</param>
        /// <param name="category">Logger category as string</param>
        /// <returns>A properly configured logger</returns>
        public static ILogger CreateLogger(
            string loggerName,
            string category)
        {
            ConcurrentQueue<LogQueueEntry> logQueue;

            // Grab existing queue or create a new queue
            try
            {
                // All loggers created with the same loggerName share one queue, whatever their
                // category. Under contention the factory may run more than once, but only one
                // queue is stored and returned.
                logQueue = mLogQueues.GetOrAdd(loggerName, (name) =>
                {
                    return new ConcurrentQueue<LogQueueEntry>();
                });
            }
            catch (Exception ex) when (ex is OverflowException || ex is ArgumentNullException)
            {
                // A null loggerName ends here, and callers get null instead of a logger.
                WriteToEventLog($"Failed to create or get logger {loggerName}", ex);
                return null;
            }

            return new QueueLogger(category, logQueue, mLogFilter);
        }

        #region IDisposable helpers

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is disposed; otherwise, <c>false</c>.
        /// </value>
        protected bool IsDisposed
        {
            get
            {
                lock (mLock)
                {
                    return mDisposed;
                }
            }
        }

        /// <summary>
        /// IDisposable.Dispose implementation.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Keeps the finalizer from running Dispose(false) after a full dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~Logger()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Gets a value indicating whether object has been disposed.
        /// </summary>
        private bool mDisposed;

        /// <summary>
        /// Dispose resources.
        /// </summary>
        /// <param name="disposing">
        ///   <c>true</c> when called from <see cref="Dispose()"/>, 
        ///   <c>false</c> when called from finalizer through <see cref="Dispose()"/>.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            if (mLogQueues.ContainsKey(CoreLogName))
            {
                // A trace entry is queued on every call, including repeated and finalizer calls.
                // This happens before the disposed check, and only if a core queue already exists.
                QueueLogger queueLogger = new QueueLogger("GatewayLogger", mLogQueues[CoreLogName], mLogFilter);
                queueLogger.LogTrace($"Disposing logger {disposing}");
            }

            // Multiple callers may run this method 
            // Synchronize access to the disposed flag 
            lock (mLock)
            {
                // mLock is reentrant, so IsDisposed taking it again here does not deadlock.
                if (!IsDisposed)
                {
                    // From the finalizer the wrapper is left alone, since managed objects it
                    // refers to may already be finalized. The flag is still set on both paths.
                    if (disposing)
                    {
                        // Dispose of this class and any managed resources
                        // this class has allocated.
                        // dispose managed resources
                        mLog4NetWrapper?.Dispose();
                        mLog4NetWrapper = null;
                    }

                    // dispose unmanaged resources
                    mDisposed = true;
                }
            }
        }
        #endregion
    }
}
