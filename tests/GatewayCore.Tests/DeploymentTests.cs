/*
 * Deploys two small XML documents into a real gateway configurator and checks what it derives from
 * them: the valid items in document order, the producer's published factory, a supplier queue for
 * the receiver's route sink and a deposit queue for the producer on the same channel.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCoreConfiguration;
using Xunit;

namespace GatewayCore.Tests
{
    /// <summary>G3: deployment documents become deployment items, queues and subscriptions.</summary>
    public class DeploymentTests
    {
        /// <summary>
        /// Two items; only Producer names an API factory, so Receiver has none to look up.
        /// </summary>
        internal const string DeployItems = @"<ControlUnitDeployItems><Format version=""2.0.0.0""/><DeploymentItems>
  <DeployItem><ItemType>DataSourceAdapter</ItemType><ItemName>Producer</ItemName><ItemApiFactory>ProducerFactory</ItemApiFactory></DeployItem>
  <DeployItem><ItemType>ClientAdapter</ItemType><ItemName>Receiver</ItemName></DeployItem>
</DeploymentItems></ControlUnitDeployItems>";

        /// <summary>
        /// Receiver owns one sink, ReceiverQueue, which accepts "Measurement" messages only from
        /// Producer.
        /// </summary>
        internal const string MessageRouting = @"<ControlUnitMessageRouting><Format version=""3.0.0.0""/><MessageRouting><MessageRoutes>
  <MessageRoute Owner=""Receiver""><RouteSink Name=""ReceiverQueue"" Capacity=""1000"" WarningLevel=""500"" ErrorLevel=""800"" Monitoring=""true"">
    <MessageSubscriptions><MessageSubscription Name=""Measurement""><AcceptedPublishers><AcceptedPublisher Name=""Producer""/></AcceptedPublishers></MessageSubscription></MessageSubscriptions>
  </RouteSink></MessageRoute>
</MessageRoutes></MessageRouting></ControlUnitMessageRouting>";

        [Fact]
        public void DeployedDocumentsGiveItemsQueuesAndSubscriptions()
        {
            using (var configurator = new GatewayCoreConfigurator(false))
            {
                configurator.Initialize();
                // Gateway.Write puts both documents in a fresh temp folder and returns the
                // settings that point at them.
                configurator.Deploy(Gateway.Write(DeployItems, MessageRouting));
                var deployment = configurator.GatewayDeploymentUtility;

                Assert.Equal(new[] { "Producer", "Receiver" }, deployment.GetValidDeploymentItems().Select(x => x.Name));
                Assert.Equal("ProducerFactory", deployment.GetPublishedApiFactory(GatewayItem.Supplier, "Producer"));

                var supplier = Assert.Single(deployment.GetSupplierQueues());
                // The queue's GUID field carries the sink name from the routing document, and
                // Capacity is kept as the text "1000".
                Assert.Equal(("Receiver", "ReceiverQueue", "1000"), (supplier.Owner, supplier.GUID, supplier.Capacity));
                Assert.Equal(new[] { "Producer" }, supplier.Subscriptions["Measurement"]);

                var deposit = Assert.Single(deployment.GetDepositQueues());
                // The producer's deposit queue shares the supplier queue's channel, which is how a
                // published Measurement reaches the receiver's queue.
                Assert.Equal(("Producer", "ReceiverQueue", supplier.Channel), (deposit.Owner, deposit.GUID, deposit.Channel));
            }
        }
    }
}
