/*
 * Exposes the gateway state and its change event by forwarding each access to the wrapped
 * IServicesHandler; it keeps no state of its own.
 */
using Mimera.GatewayCore.Api.Gateway;
using System;
using System.ComponentModel.Composition;

namespace Mimera.GatewayCore.PDC
{
    /// <summary>
    /// NonShared makes the composition container create a separate instance for each import.
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    public class ServicesHandlerAPI : IGatewayStateManager
    {
        public IServicesHandler ServicesHandler { get; private set; }

        public ServicesHandlerAPI(IServicesHandler servicesHandler)
        {
            this.ServicesHandler = servicesHandler;
        }

        /// <summary>
        /// Subscriptions go straight onto the handler's event, so subscribers are called whenever
        /// the handler raises it.
        /// </summary>
        public event EventHandler<GatewayStateChangedEventArgs> GatewayStateChanged
        {
            add
            {
                this.ServicesHandler.GatewayStateChanged += value;
            }
            remove
            {
                this.ServicesHandler.GatewayStateChanged -= value;
            }
        }

        public GatewayState State
        {
            get { return this.ServicesHandler.State; }
            set { this.ServicesHandler.State = value; }
        }
    }
}
