using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;

namespace Mimera.GatewayCore.GatewayLogger
{
    /// <summary>
    /// Custom queue logger class.
    /// </summary>
    internal class QueueLogger : ILogger
    {
        /// <summary>
        /// Concurrent queue storing logs to be submitted.
        /// </summary>
        private readonly ConcurrentQueue<LogQueueEntry> mLogQueue;

        /// <summary>
        /// Logger category (for example GatewayManager.Run).
        /// </summary>
        private readonly string mCategory;

        /// <summary>
        /// Namespace belonging to GatewayCore etc.
        /// </summary>
        private readonly string mNamespace;

        /// <summary>
        /// Logging object to retrieve log levels.
        /// </summary>
        private readonly ILogFilter mLogFilters;

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueLogger"/> class.
        /// </summary>
        /// <param name="type">Logger category as class type.</param>
        /// <param name="logQueue">Queue to pass logs.</param>
        /// <param name="logFilters">Filter object to select log levels</param>
        public QueueLogger(Type type, ConcurrentQueue<LogQueueEntry> logQueue, ILogFilter logFilters)
        {
            // A null type yields the category "Undefined" and this class's namespace.
            mCategory = type?.Name ?? "Undefined";
            mLogQueue = logQueue;
            mNamespace = type?.Namespace ?? typeof(QueueLogger).Namespace;
            mLogFilters = logFilters;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="QueueLogger"/> class.
        /// </summary>
        /// <param name="category">Logger category as string.</param>
        /// <param name="logQueue">Queue to pass logs.</param>
        /// <param name="logFilters">Filter object to select log levels</param>
        public QueueLogger(string category, ConcurrentQueue<LogQueueEntry> logQueue, ILogFilter logFilters)
        {
            // category may be null; such a logger writes messages without a prefix and is filtered
            // by the default level.
            mCategory = category;
            mLogQueue = logQueue;
            mNamespace = typeof(QueueLogger).Namespace;
            mLogFilters = logFilters;
        }

        /// <summary>
        /// Generate log entry and pushes it onto a queue.
        /// </summary>
        /// <typeparam name="TState">The type of the state.</typeparam>
        /// <param name="logLevel">The log level.</param>
        /// <param name="eventId">The event identifier.</param>
        /// <param name="state">The state.</param>
        /// <param name="exception">The exception related to this entry.</param>
        /// <param name="formatter">Function to create a <c>string</c> from <paramref name="state"/> and <paramref name="exception"/>.</param>
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Filtering comes first so the formatter never runs for a dropped entry.
            if (!IsEnabled(logLevel))
            {
                return;
            }

            if (formatter == null)
            {
                // Without a formatter the message is state.ToString(), and the exception is not
                // added to the text.
                formatter = (TState state1, Exception exception1) => state1.ToString();
            }

            // Prepare the log string
            string logString;
            if (mCategory != null)
            {
                // Category "GatewayManager" and message "Started" give "GatewayManager: Started".
                logString = FormattableString.Invariant($"{mCategory}: {formatter(state, exception)}");
            }
            else
            {
                logString = FormattableString.Invariant($"{ formatter(state, exception)}");
            }

            // Use log-queue to pass the log entry
            LogQueueEntry logEntry = new LogQueueEntry
            {
                LogDateTime = DateTime.Now,
                LogException = exception,
                LogLevel = logLevel,
                LogMessage = logString
            };
            // The entry carries local time from when it was queued, and its exception apart from
            // the text. Loggers sharing a logger name interleave their entries in one queue in
            // enqueue order.
            mLogQueue.Enqueue(logEntry);
        }

        /// <summary>
        /// Checks whether a log-level is enabled for the category
        /// </summary>
        /// <param name="logLevel">The LogLevel to check</param>
        /// <returns>True if log level is enabled</returns>
        public bool IsEnabled(LogLevel logLevel)
        {
            // Filtering is by category only, so every logger with the same category shares one
            // level setting.
            return mLogFilters.IsEnabled(mCategory, logLevel);
        }

        /// <summary>
        /// Startts a new logging scope
        /// </summary>
        /// <typeparam name="TState">The Type of the scope</typeparam>
        /// <param name="state">The scope state</param>
        /// <returns>null instance (not supported)</returns>
        public IDisposable BeginScope<TState>(TState state)
        {
            // No scoping supported
            return null;
        }
    }

}
