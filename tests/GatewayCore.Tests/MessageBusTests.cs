/*
 * Tests queues, routing, queue monitoring and performance measurement through the API factories a
 * plug-in would use. Each gateway runs three test plug-ins and a routing on two channels. The
 * Start helper rewrites chosen settings in the core library's config file, starts the gateway
 * behind the plug-in check, and restores the file whether or not the start succeeds. Each test
 * then takes queues, router tickets or performance objects from the process-wide factory registry.
 * Because that registry is shared, the assembly attribute below runs the tests one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.Api.Queue;
using Mimera.GatewayCore.Api.Router;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.GatewayCore.PDC.Router;
using Mimera.GatewayCoreConfiguration;
using Xunit;

// The API factories and the gateway's settings are process-wide: gateways of different tests must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GatewayCore.Tests
{
    /// <summary>G7 to G10: queues, routing, queue monitoring and the performance run, as plug-ins reach them.</summary>
    public class MessageBusTests
    {
        /// <summary>
        /// This test assembly's path; the deployment items name it as the library of all three
        /// plug-ins.
        /// </summary>
        private static readonly string Library = typeof(MessageBusTests).Assembly.Location;

        /// <summary>
        /// Source is a data-source adapter, Client a client adapter and Worker a component,
        /// matching the route owners and accepted publishers in Routing.
        /// </summary>
        private static readonly string DeployItems = BehindTheCheck.Deployment(BehindTheCheck.Item("DataSourceAdapter", "Source", "SourceFactory", Library),
            BehindTheCheck.Item("ClientAdapter", "Client", "ClientFactory", Library), BehindTheCheck.Item("Component", "Worker", "WorkerFactory", Library));

        // Measurement is routed on two channels: Source publishes to Client (Any), Client to Worker (Second).
        private const string Routing = @"<ControlUnitMessageRouting><Format version=""3.0.0.0""/><MessageRouting><MessageRoutes>
  <MessageRoute Owner=""Client""><RouteSink Name=""ClientQueue"" Capacity=""1000"" WarningLevel=""{0}"" ErrorLevel=""{1}"" Monitoring=""true"">
    <MessageSubscriptions><MessageSubscription Name=""Measurement""><AcceptedPublishers><AcceptedPublisher Name=""Source""/></AcceptedPublishers></MessageSubscription></MessageSubscriptions>
  </RouteSink></MessageRoute>
  <MessageRoute Owner=""Worker""><RouteSink Name=""WorkerQueue"" Channel=""Second"">
    <MessageSubscriptions><MessageSubscription Name=""Measurement""><AcceptedPublishers><AcceptedPublisher Name=""Client""/></AcceptedPublishers></MessageSubscription></MessageSubscriptions>
  </RouteSink></MessageRoute>
</MessageRoutes></MessageRouting></ControlUnitMessageRouting>";

        /// <summary>
        /// Routing with no routes, for tests that need a running gateway but no queues.
        /// </summary>
        internal const string NoRoutes = @"<ControlUnitMessageRouting><Format version=""3.0.0.0""/><MessageRouting/></ControlUnitMessageRouting>";

        /// <summary>A plug-in's message: the router reads its identifier and stamps source and times.</summary>
        private sealed class Message : IGatewayCoreMessage
        {
            /// <summary>
            /// Defaults to the identifier the routing subscribes to, so a plain new Message() is
            /// routable.
            /// </summary>
            public string GatewayCoreMessageIdentifier { get; set; } = "Measurement";
            public string GatewayCoreMessageSource { get; set; }
            public long GatewayCoreMessageSent { get; set; }
            public long GatewayCoreMessageReceived { get; set; }
        }

        /// <summary>Starts a gateway with the three plug-ins behind the check, settings of its Mimera.GatewayCore.dll.config changed while it reads them.</summary>
        private static Gateway Start(int warningLevel = 500, int errorLevel = 800, params string[] settings)
        {
            // The config file sits next to the core assembly, with .config appended to the
            // assembly's file name.
            var path = typeof(Mimera.GatewayCore.GatewayCore).Assembly.Location + ".config";
            var original = File.ReadAllText(path);
            var changed = original;
            // settings holds keys and values in turn and must have an even length; for example
            // ("PerformanceRunEnabled", "true") rewrites that key's value, and a key absent from
            // the file leaves the text unchanged.
            for (var i = 0; i < settings.Length; i += 2)
            {
                changed = Regex.Replace(changed, $"key=\"{settings[i]}\" value=\"[^\"]*\"", $"key=\"{settings[i]}\" value=\"{settings[i + 1]}\"");
            }
            // The file is written before the start because the gateway reads these settings while
            // starting; the finally block restores it so later tests see the original values even
            // when the start throws or the assertion fails.
            File.WriteAllText(path, changed);
            try
            {
                // Disposing clears the loaders' fields again once the gateway has reached Started.
                using (BehindTheCheck.Enter(typeof(Source), typeof(Client), typeof(Worker)))
                {
                    // The warning and error levels fill the {0} and {1} placeholders of the
                    // ClientQueue sink.
                    var gateway = Gateway.Start(DeployItems, string.Format(Routing, warningLevel, errorLevel));
                    Assert.True(gateway.Reached(GatewayState.Started));
                    return gateway;
                }
            }
            finally
            {
                File.WriteAllText(path, original);
            }
        }

        private static TApi Api<TApi>(string factory) where TApi : class, IGatewayCoreGeneralApi =>
            GatewayCoreAbstractApiFactory.UniqueInstance.GetApiFactory(factory).GetApiImplementation<TApi>();

        [Fact]
        public void DeploymentQueuesPutPeekGetAndClear()
        {
            using (Start())
            {
                // A deposit queue is where a publisher puts and a supplier queue is where a
                // subscriber takes; both resolve to the one ClientQueue sink, with its capacity
                // and warning level given as strings from the routing.
                var queues = Api<IQueue>("GatewayQueueAPIFactory");
                var deposit = Assert.Single(queues.GetDepositQueue("Any", "Source"));
                var supplier = Assert.Single(queues.GetSupplierQueue("Any", "Client"));
                Assert.Equal(("ClientQueue", "ClientQueue", "1000", "500"), (deposit.GUID, supplier.GUID, supplier.Capacity, supplier.WarningLevel));

                deposit.PutToQueue("first");
                deposit.PutToQueue("second");
                Assert.Equal(2, supplier.Count());
                Assert.Equal("first", supplier.PeekFromQueue());
                Assert.Equal("first", supplier.GetFromQueue(100));
                // After Clear the queue is empty, and a timed Get on it returns uint.MaxValue
                // instead of an item.
                supplier.Clear();
                Assert.True(supplier.IsEmptyQueue());
                Assert.Equal(uint.MaxValue, supplier.GetFromQueue(100));

                // A consumer waiting on the empty queue holds no peek back.
                var waiting = Task.Run(() => supplier.GetFromQueue());
                // The delay lets the task enter its wait first; the peek must then finish within
                // five seconds even though a getter is blocked.
                Task.Delay(200).Wait();
                Assert.True(Task.Run(() => supplier.PeekFromQueue()).Wait(5000));
                // The put wakes the waiting getter with the new item.
                deposit.PutToQueue("third");
                Assert.Equal("third", waiting.Result);
            }
        }

        [Fact]
        public void TicketPostsByIdentifierToTheSubscriberWhichReceivesItWithItsSource()
        {
            using (Start())
            {
                var router = Api<IGatewayCoreRouter>("RouterServiceAPIFactory");
                // Posting takes no channel: the router looks up routes by the message's
                // identifier, here Measurement from Source to Client on Any.
                Assert.Equal(GatewayCoreRetCode.NoError, router.GetRouterTicket("Source").PostMessage(new Message()));

                object received = null;
                var receiver = router.GetRouterTicket("Client");
                // The first receive gets the one posted message; the second times out because
                // nothing else was posted.
                Assert.Equal(GatewayCoreRetCode.NoError, receiver.ReceiveMessage("Any", 1000, ref received));
                Assert.Equal("Source", ((Message)received).GatewayCoreMessageSource);
                Assert.Equal(GatewayCoreRetCode.QueueTimeout, receiver.ReceiveMessage("Any", 100, ref received));
            }
        }

        [Fact]
        public void LastingOverloadWarnsErrsAndTerminatesTheGateway()
        {
            // Sets the warning level to 2 and the error level to 3 on ClientQueue, and sets the
            // monitor's fatal-error timeout and the terminate timeout to 1000 each, so the
            // overload ends the gateway within the waits below.
            using (var gateway = Start(2, 3, "MonitorQueuesFatalErrorTimeout", "1000", "TransitionToTerminateTimeout", "1000"))
            {
                // The source subscribed to the gateway's notifications when it was initialized.
                var notifications = TestAdapter.Instances["Source"].Notifications;
                var deposit = Assert.Single(Api<IQueue>("GatewayQueueAPIFactory").GetDepositQueue("Any", "Source"));
                // Four puts take the queue past both levels; one get then takes the first item, 0,
                // leaving 3, which equals the error level.
                for (var i = 0; i < 4; i++) deposit.PutToQueue(i);
                Assert.Equal(0, Assert.Single(Api<IQueue>("GatewayQueueAPIFactory").GetSupplierQueue("Any", "Client")).GetFromQueue(100));

                // A queue held at its error level is expected to make the gateway request its own
                // stop.
                Assert.True(gateway.StopRequested.WaitOne(10000));
                // Every read of the notification list holds its lock; this wait lasts until the
                // stop request has reached the source.
                Assert.True(Gateway.WaitFor(() => { lock (notifications) return notifications.Any(n => n.Notification == GatewayNotification.RequestStopOfGateway); }));
                lock (notifications)
                {
                    Assert.Contains(notifications, n => n.Notification == GatewayNotification.Status && n.HelpText.Contains("warning level 2 reached at ClientQueue"));
                    Assert.Contains(notifications, n => n.Notification == GatewayNotification.Error && n.HelpText.Contains("error level 3 reached at ClientQueue"));
                    // The last notification explains the stop, with load 3 against limit 3.
                    Assert.Contains("Unable to recover from high load at \"ClientQueue\". Current load: 3. Error limit: 3", notifications.Last().HelpText);
                }
            }
        }

        [Fact]
        public void PerformanceRunWritesTheReceiversThroughputIntoTheMappedFile()
        {
            // A unique file per run, mapped below with a size of 256 bytes.
            var file = Path.Combine(Path.GetTempPath(), "gw-performance-" + Guid.NewGuid().ToString("N"));
            using (Start(500, 800, "PerformanceRunEnabled", "true"))
            using (var map = MemoryMappedFile.CreateFromFile(file, FileMode.Create, null, 256))
            using (var view = map.CreateViewAccessor(0, 256))
            {
                Assert.True(Api<IGateway>("GatewayDataSourceAPIFactory").IsPerformanceRunEnabled());
                var router = Api<IGatewayCoreRouter>("RouterServiceAPIFactory");
                var receiver = router.GetRouterTicket("Client");
                var supplier = Assert.Single(Api<IQueue>("GatewayQueueAPIFactory").GetSupplierQueue("Any", "Client"));
                // The identity 7 is expected to appear at the first offset of the block the run
                // writes.
                supplier.TimestampIdentity = 7;
                supplier.TimestampModulus = 2;
                var performance = (IGatewayCorePerformance)receiver;
                performance.IsConfiguredPerformanceRun = true;
                performance.NumberOfPerformanceRunPoints = 100;
                // The run's block starts at offset 64 and is 64 bytes long; the checks below read
                // the ints at offsets 64, 68, 80 and 84 inside it.
                performance.InitializePerformanceRun(map, 64, 64, MemoryMappedFileAccess.ReadWrite);
                performance.StartPerformanceRun(supplier);

                object received = null;
                // Each try posts and receives one message, giving the receiver traffic to measure,
                // until the identity shows up in the file.
                Assert.True(Gateway.WaitFor(() =>
                {
                    router.GetRouterTicket("Source").PostMessage(new Message());
                    receiver.ReceiveMessage("Any", 1000, ref received);
                    return view.ReadInt32(64) == 7;
                }));
                Assert.InRange(view.ReadInt32(68), 1, 100);
                Assert.True(view.ReadInt32(84) > 0 && view.ReadInt32(80) >= view.ReadInt32(84));
                performance.StopPerformanceRun();
            }
            // The stopped run's worker has let go of its view of the file.
            Assert.True(Gateway.WaitFor(() => !File.ReadAllText("/proc/self/maps").Contains(file)));
            File.Delete(file);
        }

        [Fact]
        public void PerformanceRunStartedBeforeItsFileStartsOnceTheFileIsGiven()
        {
            var file = Path.Combine(Path.GetTempPath(), "gw-performance-" + Guid.NewGuid().ToString("N"));
            using (Start(500, 800, "PerformanceRunEnabled", "true"))
            using (var map = MemoryMappedFile.CreateFromFile(file, FileMode.Create, null, 64))
            using (var view = map.CreateViewAccessor(0, 64))
            using (var performance = new RouterPerformance { IsConfiguredPerformanceRun = true, NumberOfPerformanceRunPoints = 100 })
            {
                var supplier = Assert.Single(Api<IQueue>("GatewayQueueAPIFactory").GetSupplierQueue("Any", "Client"));
                supplier.TimestampIdentity = 7;
                supplier.TimestampModulus = 1;
                // The first start comes before any file is given; the test expects the second
                // start, after InitializePerformanceRun, to begin writing.
                performance.StartPerformanceRun(supplier);
                performance.InitializePerformanceRun(map, 0, 64, MemoryMappedFileAccess.ReadWrite);
                performance.StartPerformanceRun(supplier);
                Assert.True(Gateway.WaitFor(() =>
                {
                    // Messages are attached directly, with sent 1 and received 2; with modulus 1
                    // the identity 7 is expected at offset 0 of the 64-byte view.
                    performance.AttachMessage(new Message { GatewayCoreMessageSent = 1, GatewayCoreMessageReceived = 2 });
                    return view.ReadInt32(0) == 7;
                }));
                performance.StopPerformanceRun();
            }
            File.Delete(file);
        }

        [Fact]
        public void RoutesOfIdentifiersUnknownOrOnOtherChannelsAndClosedQueues()
        {
            // Declared outside the using block so it can still be used after the gateway is
            // disposed.
            IGatewayCoreRouterTicket receiver;
            using (Start())
            {
                var router = Api<IGatewayCoreRouter>("RouterServiceAPIFactory");
                var producer = router.GetRouterTicket("Source");
                receiver = router.GetRouterTicket("Client");
                // For Client, Measurement is loopback on Any, where it subscribes, and forward on
                // Second, where it publishes to Worker; for Source, Any is forward, while Second
                // and an unknown identifier are not supported.
                Assert.Equal(RoutingType.LoopbackRoute, receiver.SupportedMessageRouting("Measurement", "Any"));
                Assert.Equal(RoutingType.ForwardRoute, receiver.SupportedMessageRouting("Measurement", "Second"));
                Assert.Equal(RoutingType.ForwardRoute, producer.SupportedMessageRouting("Measurement", "Any"));
                Assert.Equal(RoutingType.NotSupportedRoute, producer.SupportedMessageRouting("Measurement", "Second"));
                Assert.Equal(RoutingType.NotSupportedRoute, producer.SupportedMessageRouting("Unknown", "Any"));

                // Posting an identifier that has no route, or posting from Worker, which publishes
                // nothing, returns MapUnknownMessageIdentifier.
                Assert.Equal(GatewayCoreRetCode.MapUnknownMessageIdentifier, producer.PostMessage(new Message { GatewayCoreMessageIdentifier = "Unknown" }));
                Assert.Equal(GatewayCoreRetCode.MapUnknownMessageIdentifier, router.GetRouterTicket("Worker").PostMessage(new Message()));
                // Source publishes Measurement on Any only, not on Second: delivered where it may, and that is no error.
                Assert.Equal(GatewayCoreRetCode.NoError, producer.PostMessage(new Message()));
                object received = null;
                // The one copy that was delivered is waiting in the client's queue.
                Assert.Equal(GatewayCoreRetCode.NoError, receiver.ReceiveMessage("Any", 100, ref received));
            }

            object none = null;
            // After the gateway is disposed, the ticket still answers, but its queue reports
            // closed.
            Assert.Equal(GatewayCoreRetCode.QueueClosed, receiver.ReceiveMessage("Any", 100, ref none));
        }

        [Fact]
        public void UnreadableMonitorSettingsLeaveTheDeploymentQueuesStanding()
        {
            // An unparsable scan period for the queue monitor must neither keep the gateway from
            // starting nor keep Worker's queue on Second from being built.
            using (var gateway = Start(500, 800, "MonitorQueuesScanPeriod", "often"))
            {
                Assert.True(gateway.Core.IsStarted);
                Assert.True(Api<IQueue>("GatewayQueueAPIFactory").ExistsSupplierQueue("Second", "WorkerQueue"));
            }
        }

        [Fact]
        public void RoutingWithoutRoutesSubscriptionsOrPublishersDeploys()
        {
            // Two sinks: one with no subscriptions, and one whose subscription names no
            // publishers.
            const string bareSinks = @"<ControlUnitMessageRouting><Format version=""3.0.0.0""/><MessageRouting><MessageRoutes>
  <MessageRoute Owner=""Client""><RouteSink Name=""Bare""/><RouteSink Name=""Unpublished""><MessageSubscriptions><MessageSubscription Name=""Measurement""/></MessageSubscriptions></RouteSink></MessageRoute>
</MessageRoutes></MessageRouting></ControlUnitMessageRouting>";
            // Each case pairs a routing with the supplier queue names it must produce; neither
            // produces a deposit queue, since no route names a publisher.
            foreach (var (routing, queues) in new[] { (NoRoutes, new string[0]), (bareSinks, new[] { "Bare", "Unpublished" }) })
            {
                // The configurator is used on its own, without a running gateway, and is given
                // what Gateway.Write returns for the items and the routing.
                using (var configurator = new GatewayCoreConfigurator(false))
                {
                    configurator.Initialize();
                    configurator.Deploy(Gateway.Write(DeployItems, routing));
                    // All three deploy items stay valid whatever the routing.
                    Assert.Equal(3, configurator.GatewayDeploymentUtility.GetValidDeploymentItems().Count);
                    Assert.Equal(queues, configurator.GatewayDeploymentUtility.GetSupplierQueues().Select(x => x.GUID));
                    Assert.Empty(configurator.GatewayDeploymentUtility.GetDepositQueues());
                }
            }
        }
    }
}
