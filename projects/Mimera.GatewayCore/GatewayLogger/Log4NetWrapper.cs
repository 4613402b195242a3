using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Repository;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Mimera.GatewayCore.GatewayLogger
{
    /// <summary>
    /// Wrapper object that handles communication with Log4Net framework.
    /// </summary>
    /// <remarks>
    /// Generated logs are forwarded to Log4net framework in a separate 
    /// thread.
    /// </remarks>
    internal class Log4NetWrapper : IDisposable
    {
        /// <summary>
        /// Lock object.
        /// </summary>
        private readonly object mLock = new object();

        /// <summary>
        /// Thread to queue and write log entries.
        /// </summary>
        private Thread mLogThread;

        /// <summary>
        /// Shutdown signal.
        /// </summary>
        private ManualResetEvent mShutdownEvent = new ManualResetEvent(false);

        /// <summary>
        /// Dictionary of logs.
        /// </summary>
        private readonly Dictionary<string, ILog> mLogs = new Dictionary<string, ILog>();

        /// <summary>
        /// Concurrent queue storing logs to be submitted.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentQueue<LogQueueEntry>> mLogQueues;

        /// <summary>
        /// Gets a value indicating whether the logging thread is alive.
        /// </summary>
        internal bool IsLogThreadAlive
        {
            // This is false until Initialize has started the thread, and false again once the
            // thread has ended, normally or on an exception.
            get { return mLogThread?.IsAlive ?? false; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Log4NetWrapper"/> class.
        /// </summary>
        /// <param name="logQueues">Concurrent queue that stores logs.</param>
        internal Log4NetWrapper(
            ConcurrentDictionary<string, ConcurrentQueue<LogQueueEntry>> logQueues
            )
        {
            // Set up log queue.
            mLogQueues = logQueues;

            // Obtain Log4Net configuration
            var entryAssembly = Assembly.GetEntryAssembly();
            // Both the log4net repository and the configuration file are located through the entry
            // assembly, so neither can be found without it.
            if (entryAssembly == null)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"Entry assembly is null."));
            }

            var Log4NetRepository = LogManager.GetRepository(entryAssembly);
            var assemblyPath = entryAssembly.Location;
            // The log4net settings are read from the entry assembly's own application
            // configuration file.
            Configuration cfg = ConfigurationManager.OpenExeConfiguration(assemblyPath);
            XmlConfigurator.Configure(Log4NetRepository, new FileInfo(cfg.FilePath));

            // Setup Loggers
            foreach (var logger in LogManager.GetCurrentLoggers(entryAssembly))
            {
                // Only loggers known after configuration are recorded here. A queue whose key
                // matches none of them is never drained. Add throws on a duplicate name.
                mLogs.Add(logger.Logger.Name, logger);
            }
        }

        /// <summary>
        /// Adjust log path.
        /// </summary>
        /// <param name="logDirectory">Log directory.</param>
        /// <remarks>
        /// If the log file is provided, modify the appenders 
        /// log path to match log file.
        /// </remarks>
        private static void AdjustLogPath(string logDirectory)
        {
            // Find file appenders
            IEnumerable<IAppender> fileAppenders = LogManager.GetRepository(Assembly.GetEntryAssembly()).GetAppenders().Where(iAppender => iAppender is FileAppender);

            // Set the location of log files based on the logFile
            foreach (FileAppender appender in fileAppenders)
            {
                // Repoint log file
                if (appender != null && appender.File != null)
                {
                    // Only the file name is kept. For example, a configured "C:\old\core.log" with
                    // logDirectory "D:\logs" becomes "D:\logs\core.log".
                    string logFile = Path.Combine(logDirectory, Path.GetFileName(appender.File));
                    string oldLogFile = appender.File;

                    appender.File = logFile;
                    // The appender reopens on the new path here, so the old file is released
                    // before the delete below.
                    appender.ActivateOptions();

                    // Delete broken log
                    if (!String.Equals(logFile, oldLogFile, StringComparison.InvariantCultureIgnoreCase) && File.Exists(oldLogFile))
                    {
                        try
                        {
                            // Any failure here is swallowed, so a locked file or a non-empty
                            // directory leaves the old location in place.
                            File.Delete(oldLogFile);
                            string oldDirectory = Path.GetDirectoryName(oldLogFile);
                            if (Directory.Exists(oldDirectory))
                            {
                                // This non-recursive delete throws if the directory still holds
                                // other files.
                                Directory.Delete(oldDirectory);
                            }
                        }
                        catch (Exception)
                        {
                            // File is in use, ignore
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convert GatewayLog LogLevel to Log4Net Level.
        /// </summary>
        /// <param name="logLevel">Representation of value types.</param>
        /// <returns>log4net.Level.</returns>
        internal static Level ConvertLogLevel(LogLevel logLevel)
        {
            // Any level not listed, such as LogLevel.None, is written as Error.
            switch (logLevel)
            {
                case LogLevel.Trace:
                    return Level.Trace;

                case LogLevel.Debug:
                    return Level.Debug;

                case LogLevel.Information:
                    return Level.Info;

                case LogLevel.Warning:
                    return Level.Warn;

                case LogLevel.Error:
                    return Level.Error;

                case LogLevel.Critical:
                    return Level.Critical;
            }

            return Level.Error;
        }

        /// <summary>
        /// Initialize object.
        /// </summary>
        /// <param name="logDirectory">Log path.</param>
        internal void Initialize(string logDirectory = null)
        {
            try
            {
                if (!String.IsNullOrEmpty(logDirectory))
                {
                    AdjustLogPath(logDirectory);
                }

                // Initialize the logging thread
                mLogThread = new Thread(WriteToLog4NetThread);
                // Initialize is meant to run once. Calling Start a second time on this thread
                // throws ThreadStateException.
                mLogThread.Name = "QueueLogger";
                mLogThread.Priority = ThreadPriority.Lowest;
                mLogThread.Start();
            }
            catch (Exception ex) when (ex is ArgumentNullException || ex is ThreadStateException || ex is OutOfMemoryException)
            {
                // Throw exceptions to be dealt further up the parent
                throw;
            }
        }

        /// <summary>
        /// Logger thread that reads from queues and write to log files.
        /// </summary>
        private void WriteToLog4NetThread()
        {
            try
            {
                // Run loop until shutdown is signaled. This loop structure 
                // ensures no queued logs are missing if a shutdown is signaled.
                while (!mShutdownEvent.WaitOne(100))
                {
                    DoWork();
                }
                DoWork();
            }
            catch (Exception ex)
            {
                // Any exception ends the thread for good. Later entries then stay queued and are
                // reported only through the Windows event log.
                if (!EventLog.SourceExists(nameof(Log4NetWrapper)))
                {
                    EventLog.CreateEventSource("Log4NetWrapper", Logger.GatewayCoreEventLog);
                }

                EventLog.WriteEntry(nameof(Log4NetWrapper), FormattableString.Invariant($"Thread in {nameof(Log4NetWrapper)} terminated unexpectedly, {ex} "), System.Diagnostics.EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Read from each queue and write to associated log.
        /// </summary>        
        private void DoWork()
        {
            // Iterate through the queues
            foreach (KeyValuePair<string, ConcurrentQueue<LogQueueEntry>> item in mLogQueues)
            {
                // DoWork runs only on the logging thread, so mLogs is read here without a lock.
                string loggerName = item.Key;
                ConcurrentQueue<LogQueueEntry> logQueue = item.Value;

                // Check if the queue is associated with an active logger
                if (mLogs.ContainsKey(loggerName))
                {
                    // Retrieve logger
                    ILog logger = mLogs[loggerName];

                    // Take all log entries
                    while (!logQueue.IsEmpty)
                    {
                        // Get log entry from queue                        
                        if (!logQueue.TryDequeue(out LogQueueEntry logEntry))
                        {
                            break;
                        }

                        // Submit to log4Net
                        WriteLogEntryToLog4Net(logEntry, logger);
                    }
                }
            }
        }

        /// <summary>
        /// Write a log entry to Log4Net framework.
        /// </summary>
        /// <param name="logEntry">Log entry.</param>
        /// <param name="log">Active logger.</param>
        private static void WriteLogEntryToLog4Net(LogQueueEntry logEntry, ILog log)
        {
            // Create log4net log entry data
            var logData = new LoggingEventData()
            {
                Level = ConvertLogLevel(logEntry.LogLevel),
                Message = logEntry.LogMessage,
                ExceptionString = logEntry.LogException?.ToString(),
                TimeStampUtc = logEntry.LogDateTime
            };

            // Create log4net event using the data
            var loggingEvent = new LoggingEvent(logData);
            // Entries go straight to the logger, with the time stamp taken from the queue entry
            // rather than from the moment of writing.
            log.Logger.Log(loggingEvent);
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
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~Log4NetWrapper()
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
            // The trace entry is queued before shutdown is signalled, so the thread's final pass
            // can still write it. It is queued on every call, including repeated Dispose calls and
            // the finalizer.
            if (mLogQueues.ContainsKey(Logger.CoreLogName))
            {
                LogQueueEntry logQueueEntry = new LogQueueEntry()
                {
                    LogDateTime = DateTime.Now,
                    LogLevel = LogLevel.Trace,
                    LogMessage = FormattableString.Invariant($"{nameof(Log4NetWrapper)}: Disposing {disposing}")
                };
                mLogQueues[Logger.CoreLogName].Enqueue(logQueueEntry);
            }

            // Multiple callers may run this method 
            // Synchronize access to the disposed flag 
            lock (mLock)
            {
                // IsDisposed takes mLock again. This works because Monitor locks are re-entrant on
                // the same thread.
                if (!IsDisposed)
                {
                    // While the logging thread runs, its delegate keeps this instance reachable.
                    // So the finalizer path only runs once the thread has ended or if it never
                    // started, and it needs no shutdown signal.
                    if (disposing)
                    {
                        // Dispose of this class and any managed resources
                        // this class has allocated.
                        // dispose managed resources
                        mShutdownEvent?.Set();
                        if (mLogThread != null)
                        {
                            try
                            {
                                // Waits at most one second for the final drain, so shutdown is
                                // never held up longer by a slow appender.
                                mLogThread.Join(1000);
                            }
                            catch (ThreadStateException)
                            {
                                // Log may not be running (no call yet)
                            }
                        }

                        // A thread still writing needs the signal to end its loop with the final pass
                        if (mLogThread == null || !mLogThread.IsAlive)
                        {
                            // If the thread outlives the join, the event is left undisposed so
                            // that its WaitOne does not throw.
                            mShutdownEvent?.Dispose();
                            mShutdownEvent = null;
                        }
                    }

                    // dispose unmanaged resources
                    mDisposed = true;
                }
            }
        }
        #endregion
    }
}
