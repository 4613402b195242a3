namespace Mimera.UNICORN.Security.AuditLogging
{
    /// <summary>
    /// Implements audit logging operations.
    /// </summary>
    public interface IAuditLogger
    {
        /// <summary>
        /// Callers cannot rely on anything being recorded, because NullAuditLogger discards every
        /// call.
        /// </summary>
        void Log(string prefix, string message);
        void Trace(string prefix, string message);
    }
}
