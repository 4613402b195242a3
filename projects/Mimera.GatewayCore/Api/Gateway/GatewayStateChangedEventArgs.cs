/*
 * Records one gateway state change for GatewayStateChanged handlers: the new state, the old state
 * and the reason, all fixed at construction.
 */
using System;

namespace Mimera.GatewayCore.Api.Gateway
{
    public class GatewayStateChangedEventArgs : EventArgs
    {
        public GatewayStateChangedEventArgs(
            GatewayState newState,
            GatewayState oldState,
            GatewayReason reason)
        {
            NewState = newState;
            OldState = oldState;
            Reason = reason;
        }

        /// <summary>
        /// Aliases share values, so Ready, Suspended and Deployed all arrive here as Loaded.
        /// </summary>
        public GatewayState NewState { get; private set; }

        public GatewayState OldState { get; private set; }

        public GatewayReason Reason { get; private set; }
    }
}
