using Microsoft.Extensions.Logging;

namespace Mimera.GatewayCore.GatewayLogger
{
    /// <summary>
    /// Interface for different type of log filters.
    /// </summary>
    internal interface ILogFilter
    {
        /// <summary>
        /// Enabled the specified LogLevel for a category.
        /// </summary>
        /// <param name="logCategory">Log category</param>
        /// <param name="logLevel">LogLevel to enable</param>
        /// <returns>true if evaluation went well</returns>
        bool EnableLogLevel(string logCategory, LogLevel logLevel);

        /// <summary>
        /// Removes any set loglevel for a category
        /// </summary>
        /// <param name="logCategory">Log category</param>
        void ResetLogLevel(string logCategory);

        /// <summary>
        /// Gets or sets the default (cutoff) log level.
        /// </summary>
        LogLevel DefaultLogLevel { get; set; }

        /// <summary>
        /// Checks if a category is enabled for log entries on a specific log level
        /// </summary>
        /// <param name="logCategory">Log category</param>
        /// <param name="logLevel">Log level</param>
        /// <returns>true if category is enabled with specific log level</returns>
        bool IsEnabled(string logCategory, LogLevel logLevel);
    }

}
