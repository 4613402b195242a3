#region Using Directives

using System;
using System.Collections.Generic;
using Mimera.GatewayCore.Api.Gateway;

#endregion

namespace Mimera.GatewayCore.PDC
{
	/// <summary>The common interface for all <see cref="IServicesHandler"/>s which acts as a container in the core of GatewayCore.</summary>
	public interface IServicesHandler
	{
		/// <summary>Occurs when the state of the gateway has changed.</summary>
		event EventHandler<GatewayStateChangedEventArgs> GatewayStateChanged;

		/// <summary>Occurs when the gateway has created all services from its configuration.</summary>
		event EventHandler<EventArgs> GatewayServicesLoaded;

		/// <summary>Occurs when the gateway has initialized and waiting for the fetch and deposit queues to be ready before informing all administration adapters.</summary>
		event EventHandler<EventArgs> Ready;

		/// <summary>Occurs when the fetch and deposit queues are ready and all administration adapters (including hosts) have been informed.</summary>
		event EventHandler<EventArgs> Go;

		/// <summary>Gets or sets a value representing the <see cref="GatewayState"/> of the gateway.</summary>
		GatewayState State { get; set; }

		/// <summary>Gets or sets a value representing the <see cref="GatewayReasonSelection"/> of the gateway.</summary>
		GatewayReasonSelection SelectedReason { get; set; }

		/// <summary>Gets all termination reasons of the gateway.</summary>
		IList<string> TerminationInfo { get; }

		/// <summary>Gets the <see cref="IService"/> of type <typeparamref name="TServiceType"/>.</summary>
		/// <typeparam name="TServiceType">The type of the requested <see cref="IService"/>.</typeparam>
		/// <returns>The <see cref="IService"/> of type <typeparamref name="TServiceType"/>.</returns>
		TServiceType GetService<TServiceType>() where TServiceType : class, IService;

		/// <summary>Creates an event which indicates that this instance of <see cref="IServicesHandler"/> has been initialized and can be used now.</summary>
		void OnReady();

		/// <summary>Creates an event which indicates that this instance of <see cref="IServicesHandler"/> has enabled all communication and can be used now.</summary>
		void OnGo();

		/// <summary>Informs the gateway the stops.</summary>
		/// <param name="source">The source of the request.</param>
		/// <param name="message">The message of the request.</param>
		/// <returns>True if the operation succeeds.</returns>
		bool StopRequest(string source, string message);

		/// <summary>Terminates the gateway with specified reason.</summary>
		void InitiateStopOfGateway();
	}
}
