using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.Api.Gateway
{
    /// <summary>
    /// The narrow interface adapters use to hand items to the Gateway. Both Post overloads return
    /// nothing, so callers learn of a failure only by catching an exception.
    /// </summary>
    public interface IGatewayAccess : IGatewayCoreGeneralApi
    {
        /// <summary>
        /// Called by the adapters to add an item to the Gateway for processing.
        /// </summary>
        /// <param name="incomingValue">The object that will be held for processing.</param>
        /// <returns>This method does not return a true or false result. The method throws an exception when the object cannot be retained by the Gateway.</returns>
        void Post(object incomingValue);

        /// <summary>
        /// Called by the adapters to add an item to the Gateway for processing.
        /// </summary>
        /// <param name="incomingValue">The object that will be held for processing.</param>
        /// <param name="description">A free format string that can be used to identify the object that is being Posted.</param>
        /// <returns>This method does not return a true or false result. The method throws an exception when the object cannot be retained by the Gateway.</returns>
        void Post(object incomingValue, string description);
    }
}
