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
        Termination,
        /// <summary>A critical notification is an alarm.</summary>
        Critical = Alarm,
        /// <summary>Raised when the gateway stops.</summary>
        RequestStopOfGateway = Termination,
        /// <summary>
        /// Counting resumes after RequestStopOfGateway = Termination (3), so Status is 4.
        /// </summary>
        [EnumMember]
        Status
    }
}
