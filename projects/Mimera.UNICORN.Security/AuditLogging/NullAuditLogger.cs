namespace Mimera.UNICORN.Security.AuditLogging
{
    /// <summary>
    /// IAuditLogger implementation that performs no actions.
    /// </summary>
    public class NullAuditLogger : IAuditLogger
    {
        /// <summary>
        /// Arguments are never read, so a null or empty prefix or message is accepted.
        /// </summary>
        public void Log(string prefix, string message)
        {
        }


        public void Trace(string prefix, string message)
        {
        }
    }
}
