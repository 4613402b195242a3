/*
 * Forwards audit messages to the shared Logger.Instance, tagging each with its prefix in brackets;
 * Log writes at Information level and Trace at Trace level.
 */
using Mimera.UNICORN.Security.AuditLogging;
using Microsoft.Extensions.Logging;

namespace DataLinkAdapter
{
    public class AuditLogger : IAuditLogger
    {
        public void Log(string prefix, string message)
        {
            Logger.Instance.LogInformation("[" + prefix + "] " + message);
        }

        public void Trace(string prefix, string message)
        {
            Logger.Instance.LogTrace("[" + prefix + "] " + message);
        }

    }
}
