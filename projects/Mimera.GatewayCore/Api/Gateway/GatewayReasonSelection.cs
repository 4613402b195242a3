using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Gateway
{
    /// <summary>
    /// The value is an index from 0 to 3 into a state's reason list. The aliases are not contract
    /// members, so they serialize as DefaultReason through OptionalReason3.
    /// </summary>
    [DataContract]
    public enum GatewayReasonSelection
    {
        /// <summary>
        /// Reordering these members changes every index, and with it the reason that Stop and
        /// Shutdown select.
        /// </summary>
        [EnumMember]
        DefaultReason,
        [EnumMember]
        OptionalReason1,
        [EnumMember]
        OptionalReason2,
        [EnumMember]
        OptionalReason3,
        /// <summary>Index 0 of a state's reason list.</summary>
        StateTransition = DefaultReason,
        /// <summary>Index 1.</summary>
        BroadcastTimeout = OptionalReason1,
        /// <summary>Index 2.</summary>
        ReadyBroadcastTimeout = OptionalReason2,
        /// <summary>Index 3.</summary>
        GoBroadcastTimeout = OptionalReason3,
        /// <summary>GatewayCore.Stop: index 1 of the stop reasons (StopOccurred).</summary>
        Stop = OptionalReason1,
        /// <summary>GatewayCore.Shutdown: index 2 of the stop reasons (ShutdownOccurred).</summary>
        Shutdown = OptionalReason2
    }
}
