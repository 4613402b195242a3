using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Gateway
{
    [DataContract]
    public enum GatewayReasonSelection
    {
        [EnumMember]
        DefaultReason,
        [EnumMember]
        OptionalReason1,
        [EnumMember]
        OptionalReason2,
        [EnumMember]
        OptionalReason3
    }
}
