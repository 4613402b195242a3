using System;

namespace Mimera.UNICORN.Security.AuditLogging
{
    /// <summary>
    /// IAuditLogger implementation that writes log entries to the system console.
    /// </summary>
    public class ConsoleAuditLogger : IAuditLogger
    {
        public void Log(string prefix, string message)
        {
            Console.WriteLine($"[{prefix}] {message}");
        }


        /// <summary>
        /// Trace lines carry "-TRACE" after the prefix, e.g. "[Authentication-TRACE] message".
        /// </summary>
        public void Trace(string prefix, string message)
        {
            Console.WriteLine($"[{prefix}-TRACE] {message}");
        }
    }
}
