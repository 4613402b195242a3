/*
 * Exposes the gateway's current state, readable and settable, and an event that reports state
 * changes.
 */
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using System;

namespace Mimera.GatewayCore.Api.Gateway
{
    public interface IGatewayStateManager : IGatewayCoreGeneralApi
    {
        event EventHandler<GatewayStateChangedEventArgs> GatewayStateChanged;
        GatewayState State { get; set; }
    }
}
