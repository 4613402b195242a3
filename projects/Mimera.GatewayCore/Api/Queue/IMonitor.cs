namespace Mimera.GatewayCore.Api.Queue
{
    /// <summary>
    /// Specifies a common interface for <see cref="Monitor"/> instances.
    /// </summary>
    public interface IMonitor
    {
        /// <summary>
        /// Gets the unique supplier queue identifier.
        /// </summary>
        string GUID { get; }

        /// <summary>
        /// Gets the warning level.
        /// </summary>
        int WarningLevel { get; }

        /// <summary>
        /// Gets a value indicating whether the warning was raised.
        /// </summary>
        bool WarningRaised { get; }

        /// <summary>
        /// Gets the error level.
        /// </summary>
        int ErrorLevel { get; }

        /// <summary>
        /// Gets a value indicating whether the error was raised.
        /// </summary>
        bool ErrorRaised { get; }

        /// <summary>
        /// Gets the fatal error timeout. This interface does not fix its unit.
        /// </summary>
        int FatalErrorTimeout { get; }
        /// <summary>
        /// Gets the supplier queue associated with this monitor. It is read-only here, so
        /// implementations decide how it is assigned.
        /// </summary>
        ISupplier Supplier { get; }
    }
}
