using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace Mimera.GatewayCore.GatewayLogger
{
    /// <summary>
    /// Implements a simple log filter for category and log level.
    /// </summary>
    /// <remarks>
    /// A default log level if none else shall be defined.
    /// </remarks>
    internal class LogFilter : ILogFilter 
    {
        /// <summary>
        /// Dictionary containing enabled log levels for log category
        /// </summary>
        private readonly Dictionary<string, LogLevel> mEnabledLogLevels = new Dictionary<string, LogLevel>();

        /// <summary>
        /// Lock object for mEnabledLogLevels
        /// </summary>
        private readonly object mLockObject = new object();

        /// <summary>
        /// Default log level if none else shall be defined
        /// </summary>
        private LogLevel mDefaultLogLevel;

        /// <summary>
        /// Enables the log level for a category.
        /// </summary>
        /// <param name="logCategory">Log category</param>
        /// <param name="logLevel">Log level</param>
        /// <returns>true if evaluation went well</returns>
        public bool EnableLogLevel(string logCategory, LogLevel logLevel)
        {
            lock (mLockObject)
            {
                try
                {
                    // An existing entry is removed first so Add replaces the level instead of
                    // throwing on a duplicate key.
                    if (mEnabledLogLevels.ContainsKey(logCategory))
                    {
                        mEnabledLogLevels.Remove(logCategory);
                    }

                    mEnabledLogLevels.Add(logCategory, logLevel);
                }
                catch (ArgumentException)
                {
                    // A null category makes the dictionary throw ArgumentNullException, which
                    // derives from ArgumentException, so it ends here and returns false.
                    return false;
                }

            }
            return true;
        }

        /// <summary>
        /// Remove any individual log level setting.
        /// </summary>
        /// <param name="logCategory">Log category</param>
        public void ResetLogLevel(string logCategory)
        {
            lock (mLockObject)
            {
                // A null category throws here; Logger.ResetLogLevel screens out null and empty
                // names before calling.
                if (mEnabledLogLevels.ContainsKey(logCategory))
                {
                    mEnabledLogLevels.Remove(logCategory);
                }
            }
            return;
        }

        /// <summary>
        /// Gets or sets the default log level
        /// </summary>
        public LogLevel DefaultLogLevel
        {
            get { return mDefaultLogLevel; }
            set
            {
                lock (mLockObject)
                {
                    mDefaultLogLevel = value;
                }
            }
        }

        /// <summary>
        /// Checks if a category is enabled for log entries on a specific log level
        /// </summary>
        /// <param name="logCategory">Log category</param>
        /// <param name="logLevel">Log level</param>
        /// <returns>true if category is enabled with specific log level</returns>
        public bool IsEnabled(string logCategory, LogLevel logLevel)
        {
            lock (mLockObject)
            {
                // A null category skips the lookup and falls through to the default level.
                if (logCategory != null && mEnabledLogLevels.TryGetValue(logCategory, out LogLevel value))
                {
                    // A category entry overrides the default entirely. LogLevel runs from Trace
                    // (0) to Critical (5), so with Warning (3) set, Information (2) is dropped and
                    // Error (4) passes.
                    return (logLevel >= value);
                }
            }
            return (logLevel >= mDefaultLogLevel);
        }

    }
}
