namespace Mimera.ExecutableHelper.Manager
{
    /// <summary>
    /// A config flag where the derived Control Unit instance can provide pre-configured delegates for
    /// accessing the Control Unit instance itself during session shutdown actions.
    /// </summary>
    public interface IGatewayManagerCallback
    {
        /// <summary>
        /// Service name for any additional service that must be stopped during shutdown 
        /// before the current control unit shutdown is allowed to proceed.
        /// </summary>
        string RunningServiceName { get; }

        /// <summary>
        /// Stops the service named by RunningServiceName. Shutdown of the current control unit
        /// waits until this is done.
        /// </summary>
        void StopRunningService();
    }
}
