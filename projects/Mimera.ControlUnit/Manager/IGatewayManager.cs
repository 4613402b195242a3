using System;

namespace Mimera.ExecutableHelper.Manager
{
    /// <summary>
    /// Control unit service manager requirement interface.
    /// </summary>
    public interface IGatewayManager : IDisposable
    {
        /// <summary>
        /// This method is to start GT Core library session
        /// </summary>
        void StartGatewayCoreSession(IGatewayManagerCallback callback);

        /// <summary>
        /// This method is to stop GT Core library session
        /// </summary>
        void StopGatewayCoreSession();

        /// <summary>
        /// Orderly shuting down GT Core service instance.
        /// </summary>
        void ShutdownGatewayCoreSession();
    }
}
