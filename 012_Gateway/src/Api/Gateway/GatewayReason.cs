using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Gateway
{
    [DataContract]
    public enum GatewayReason
    {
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
        ExternalStopRequest
    }
}
