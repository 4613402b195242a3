/*
 * Writes each distinct message text once to the UNICORN log as an error, formatted as "[prefix]
 * message", and drops repeats until Clear empties the filter. Log and Trace behave identically.
 */
using Mimera.UNICORN.Security.AuditLogging;
using GE.Healthcare.UNICORN.PluginAPI;
using System.Collections.Generic;

namespace DashboardExtension
{
    public class AuditLogger : IAuditLogger, IAuditLoggerFilter
    {
        private readonly ILogTextMessageAPI mLogger;
        private readonly HashSet<string> mMessageFilter = new HashSet<string>();
        public AuditLogger(ILogTextMessageAPI logger)
        {
            mLogger = logger;
        }

        public void Log(string prefix, string message)
        {
            // The filter keys on the message alone, so the same text under another prefix is also
            // suppressed.
            if (mMessageFilter.Contains(message))
                return;

            mLogger.LogErrorToUNICORNLog("[" + prefix + "] " + message);
            mMessageFilter.Add(message);
        }

        public void Trace(string prefix, string message)
        {
            if (mMessageFilter.Contains(message))
                return;

            mLogger.LogErrorToUNICORNLog("[" + prefix + "] " + message);
            mMessageFilter.Add(message);
        }

        public void Clear()
        {
            mMessageFilter.Clear();
        }
    }
}
