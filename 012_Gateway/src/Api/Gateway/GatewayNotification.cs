using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Gateway
{
    [DataContract]
    public enum GatewayNotification
    {
        [EnumMember]
        Alarm,
        [EnumMember]
        Error,
        [EnumMember]
        Warning,
        [EnumMember]
        Termination
    }
}
