using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Gateway
{
    /// <summary>
    /// Only the members marked [EnumMember] belong to the data contract. The aliases below share
    /// their values, so an alias such as StartOfGateway is serialized under the marked name, here
    /// SuccessfullyLoadedDeployItems.
    /// </summary>
    [DataContract]
    public enum GatewayReason
    {
        /// <summary>
        /// Values follow declaration order from 0. Inserting a member shifts every later value and
        /// every alias defined on it.
        /// </summary>
        [EnumMember]
        None,
        [EnumMember]
        InitializingServices,
        [EnumMember]
        LoadingDeployItems,
        [EnumMember]
        SuccessfullyLoadedDeployItems,
        [EnumMember]
        BroadcastLoadedEvent,
        [EnumMember]
        BroadcastReadyEvent,
        [EnumMember]
        BroadcastGoEvent,
        [EnumMember]
        SuccessfullyStartedAndInitialized,
        [EnumMember]
        FatalErrorOccurred,
        [EnumMember]
        StopOccurred,
        [EnumMember]
        ShutdownOccurred,
        [EnumMember]
        ExternalStopRequest,
        /// <summary>The default reason of a state change.</summary>
        StateTransition = None,
        /// <summary>Services are created and initialized.</summary>
        ServiceInitialization = InitializingServices,
        /// <summary>Adapters and components are loaded.</summary>
        AdapterDeployment = LoadingDeployItems,
        /// <summary>The deployment is loaded and the gateway starts (reason list index 0).</summary>
        StartOfGateway = SuccessfullyLoadedDeployItems,
        /// <summary>LOADED was broadcast, under its timeout (index 1).</summary>
        BroadcastSuccessTimeout = BroadcastLoadedEvent,
        /// <summary>READY was broadcast, under its timeout (index 2).</summary>
        ReadyBroadcastTimeout = BroadcastReadyEvent,
        /// <summary>GO was broadcast, under its timeout (index 3).</summary>
        GoBroadcastTimeout = BroadcastGoEvent,
        /// <summary>Stop reason index 0.</summary>
        ExceptionCaught = FatalErrorOccurred,
        /// <summary>Stop reason index 1 (GatewayReasonSelection.Stop).</summary>
        BroadcastFailedTimeout = StopOccurred,
        /// <summary>Stop reason index 2 (GatewayReasonSelection.Shutdown).</summary>
        BroadcastCanceledTimeout = ShutdownOccurred,
        /// <summary>Stop reason index 3: a plug-in requested the stop.</summary>
        RequestStopOfGateway = ExternalStopRequest,
        /// <summary>
        /// This member comes after the aliases, so it takes the value after RequestStopOfGateway:
        /// ExternalStopRequest (11) + 1 = 12. Moving it in front of the aliases changes that value.
        /// </summary>
        [EnumMember]
        NoGatewayConfiguration
    }
}
