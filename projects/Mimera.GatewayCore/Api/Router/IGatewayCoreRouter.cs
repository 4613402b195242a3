using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Queue;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace Mimera.GatewayCore.Api.Router
{
    /// <summary>
    /// Return codes of the router and queue operations.
    /// </summary>
    public enum GatewayCoreRetCode
    {
        /// <summary>
        /// NoError is 0, so a return code that was never assigned reads as success.
        /// </summary>
        NoError,
        QueueEmpty,
        QueueTimeout,
        QueueClosed,
        QueueBadMessage,
        MapUnknownMessageIdentifier,
        ConsumerDisconnected
    }

    /// <summary>
    /// A message that the router carries: its identifier selects the route; the router stamps source and times.
    /// </summary>
    public interface IGatewayCoreMessage
    {
        string GatewayCoreMessageIdentifier { get; set; }
        string GatewayCoreMessageSource { get; set; }
        /// <summary>
        /// Sent and Received are stamped by the router, not by the poster.
        /// </summary>
        long GatewayCoreMessageSent { get; set; }
        long GatewayCoreMessageReceived { get; set; }
    }

    /// <summary>
    /// The router API for plug-ins.
    /// </summary>
    public interface IGatewayCoreRouter : IGatewayCoreGeneralApi
    {
        /// <summary>Gets all routable deployment items.</summary>
        IList<IDeploymentItem> RoutableItems { get; }

        /// <summary>Gets the router ticket of a client (deployment item name).</summary>
        IGatewayCoreRouterTicket GetRouterTicket(string client);
    }

    /// <summary>
    /// A client's ticket: posts messages by identifier and receives from its own channels.
    /// </summary>
    public interface IGatewayCoreRouterTicket
    {
        string Owner { get; }
        RoutingType SupportedMessageRouting(string identifier, string channel);
        GatewayCoreRetCode PostMessage(object message);
        /// <summary>
        /// The received message comes back through the ref argument. Read it only when the return
        /// code is NoError; for QueueEmpty, QueueTimeout or QueueClosed it has not been filled.
        /// </summary>
        GatewayCoreRetCode ReceiveMessage(string channel, ref object message);
        GatewayCoreRetCode ReceiveMessage(string channel, int timeout, ref object message);
    }

    /// <summary>
    /// The performance run of a router ticket.
    /// </summary>
    public interface IGatewayCorePerformance
    {
        bool IsConfiguredPerformanceRun { get; set; }
        int NumberOfPerformanceRunPoints { get; set; }
        /// <summary>
        /// The run uses only the window of the mapped file given by offset and size, opened with
        /// the access passed in.
        /// </summary>
        void InitializePerformanceRun(MemoryMappedFile mappedFile, long offset, long size, MemoryMappedFileAccess access);
        void StartPerformanceRun(ISupplier queue);
        void StopPerformanceRun();
    }
}
