using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Gateway
{
    [DataContract]
    public enum GatewayState
    {
        [EnumMember]
        Undefined,
        [EnumMember]
        CreateServices,
        [EnumMember]
        ServicesReady,
        [EnumMember]
        InitConfiguration,
        [EnumMember]
        Initializing,
        [EnumMember]
        Initialized,
        [EnumMember]
        DeployConfiguration,
        [EnumMember]
        InitQueues,
        [EnumMember]
        InitRouting,
        [EnumMember]
        Loading,
        [EnumMember]
        Loaded,
        [EnumMember]
        Started,
        [EnumMember]
        Terminating,
        [EnumMember]
        Terminate
    }
}
