/*
 * Loads two XML configuration documents from disk, checks each against an XSD schema embedded in
 * the assembly and against an expected Format version, then turns them into item and routing
 * objects and builds a list of deployment items from them. Deploy drives the sequence: the core
 * items document (required), then the message routing document (optional), then
 * CreateDeploymentStructure. That last step indexes subscriptions by message name, then gives each
 * item a published API built from the routes it owns and a dependency API built from the
 * subscriptions that accept it as publisher. The loaded documents, DeployItems,
 * CoreMessageRouting, MessageSubscription and DeploymentItems are set by earlier steps and read by
 * later ones, so the call order matters. Most failures are rethrown as GatewayDeploymentException
 * at LogLevel.Critical, one wrapper per method level, so callers see nested inner exceptions.
 */
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCoreConfiguration.Deployment;
using Mimera.GatewayCoreConfiguration.Deserialized;
using Mimera.GatewayCore.PDC.Exceptions;
using GatewayDeploymentException = Mimera.GatewayCore.PDC.Exceptions.GatewayConfigurationException; // the deployment exception joined to the PDC configuration exception
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

namespace Mimera.GatewayCoreConfiguration.DocumentManager
{
    /// <summary>
    /// Only the disposed flag is read and written under DisposeLock; the state that Deploy builds
    /// is set without any lock.
    /// </summary>
    public sealed class DocumentManager : IDocumentManager, IDisposable
    {
        /// <summary>
        /// Handed, with a log level, to each exception constructed here, and also used directly for
        /// progress and warning messages.
        /// </summary>
        private readonly ILogger mCoreLog;
        private bool mDisposed;
        /// <summary>
        /// Set by DeployCoreItems before ValidateCompatibility and DeserializeCoreItems read it
        /// through HasConfiguration, GetConfigurationFormat and CreateNavigator.
        /// </summary>
        private IXPathNavigable CoreItemsDocument { get; set; }
        /// <summary>
        /// True only after the items document has been deserialized with at least one item; it
        /// gates both CreateDeploymentStructure and CreateDeployItemList.
        /// </summary>
        private bool HasGatewayCoreItems => DeployItems != null && DeployItems.Items.Count != 0;
        /// <summary>
        /// Stays null when Deploy gets no routing document path, because only
        /// DeployCoreMessageQueues assigns it.
        /// </summary>
        private IXPathNavigable CoreMessageQueuesDocument { get; set; }
        /// <summary>
        /// Checks null at each level, so it is false when routing was never loaded, when Routes is
        /// absent, or when no route is listed.
        /// </summary>
        public bool HasGatewayCoreQueues => CoreMessageRouting?.Routes?.Items != null && CoreMessageRouting.Routes.Items.Count != 0;
        public DeploymentItems DeployItems { get; private set; }
        public MessageRouting CoreMessageRouting { get; private set; }

        /// <summary>
        /// Keyed by subscription (message) name; each value lists the subscribers, as route owner
        /// plus sink, together with the publishers each one accepts. Remains null when routing has
        /// no Routes element.
        /// </summary>
        public IDictionary<string, IList<ISubscription>> MessageSubscription { get; private set; }

        /// <summary>
        /// The product of Deploy; it stays unassigned (null on first use) when there are no core
        /// items.
        /// </summary>
        public IList<IDeploymentItem> DeploymentItems { get; private set; }
        public bool HasDeploymentItems => DeploymentItems != null && DeploymentItems.Count != 0;



        private object DisposeLock { get; } = new object();

        /// <summary>
        /// Stores only the logger; nothing is read or validated until Deploy is called.
        /// </summary>
        public DocumentManager(ILogger coreLog)
        {
            mCoreLog = coreLog;
        }

        /// <summary>
        /// Expects at least two dictionaries: index 0 holds the required version and index 1 the
        /// actual version, both under the GatewayServiceFile key. A missing index or key throws
        /// inside the try and is wrapped. Passing means VersionCompare returns 0 over the common
        /// numeric parts, so "2.1" against "2.1.5" passes while "2.1" against "2.2" fails. The
        /// mismatch exception thrown inside the try is also caught and becomes the inner exception
        /// of the generic one.
        /// </summary>
        public void ValidateCoreCompatibility(IList<IDictionary<DeploymentDocument, string>> coreRequirement)
        {
            if (coreRequirement == null)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"Can not verify version coreRequirement == null"), mCoreLog, LogLevel.Critical);
            }

            try
            {
                var minrequiredCoreVersion = coreRequirement[0][DeploymentDocument.GatewayServiceFile];
                var actualcoreVersion = coreRequirement[1][DeploymentDocument.GatewayServiceFile];
                var msg = FormattableString.Invariant($"{nameof(ValidateCoreCompatibility)} - Actual GatewayCore version is {actualcoreVersion}; recommended version is {minrequiredCoreVersion}."); 
                // Any difference fails, in either direction: an actual version newer than the
                // required one is rejected just as an older one is.
                if (VersionCompare(minrequiredCoreVersion, actualcoreVersion) != 0)
                {
                    throw new GatewayDeploymentException(msg, mCoreLog, LogLevel.Critical);
                }
                // Reached only when the versions compare equal, so the message is logged at
                // Information level only on success.
                mCoreLog.LogInformation(msg);
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(ValidateCoreCompatibility)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// A null settings argument throws GatewayFatalErrorException directly, because that check
        /// sits outside the try. Every failure inside the try is wrapped in a
        /// GatewayDeploymentException.
        /// </summary>
        public void Deploy(IDictionary<DeploymentSetting, string> configurationSettings)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DeploymentUtility)}.{nameof(Deploy)}({configurationSettings})"));
            }

            if (configurationSettings == null)
            {
                throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Deploy)} - configurationSettings == null"), mCoreLog, LogLevel.Critical);
            }

            try
            {
                // The null-coalescing handles only a key mapped to null. With a standard
                // Dictionary, an absent key throws KeyNotFoundException, which then surfaces
                // wrapped.
                var path = configurationSettings[DeploymentSetting.ControlUnitDeployItemsDocument] ?? string.Empty;
                if (string.IsNullOrEmpty(path))
                {
                    throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Deploy)} - Core items configuration document path not supplied."), mCoreLog, LogLevel.Critical);
                }

                if (!File.Exists(path))
                {
                    throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Deploy)} - Core items configuration document not found at {path}."), mCoreLog, LogLevel.Critical);
                }

                mCoreLog.LogInformation(FormattableString.Invariant($"{nameof(Deploy)} - Core items configuration document \"{path}\"."));
                // The items document is mandatory, and a failure here stops Deploy before the
                // routing document is read.
                DeployCoreItems(path);

                // The routing document is optional: an empty path is only logged, but a path that
                // is given and does not exist is fatal.
                path = configurationSettings[DeploymentSetting.ControlUnitMessageRoutingDocument] ?? string.Empty;
                if (!string.IsNullOrEmpty(path))
                {
                    if (!File.Exists(path))
                    {
                        throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Deploy)} - Core message queues configuration document not found at {path}."), mCoreLog, LogLevel.Critical);
                    }

                    mCoreLog.LogInformation(FormattableString.Invariant($"{nameof(Deploy)} - Core message queues configuration document \"{path}\"."));
                    DeployCoreMessageQueues(path);
                }
                else
                {
                    mCoreLog.LogInformation(FormattableString.Invariant($"{nameof(Deploy)} - Core message queues configuration document path not supplied."));
                }

                // Runs last because it needs both DeployItems and CoreMessageRouting; its boolean
                // result is not used here.
                CreateDeploymentStructure();
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Deploy)} - Load and validation of the ControlUnit configuration failed."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// The steps must keep their order. CoreItemsDocument has to be assigned before
        /// ValidateCompatibility reads its Format element, and the format check runs before
        /// deserialization so that a document of the wrong version is never turned into objects.
        /// </summary>
        private void DeployCoreItems(string path)
        {
            try
            {
                CoreItemsDocument = LoadAndValidateXml(path, EmbeddedXmlSchemas.ControlUnitDeployItems);
                ValidateCompatibility(DeploymentSetting.ControlUnitDeployItemsDocument, XmlConstants.DeploymentItemsFmt);
                mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(Deploy)} - successfully loaded and validated core items configuration document."));
                DeserializeCoreItems();
                mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(Deploy)} - successfully deserialized configuration of {DeployItems.Items.Count} Core items."));
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Deploy)} - Load and validation of the Core items configuration failed."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Follows the same load, format check and deserialize order as DeployCoreItems, with the
        /// routing schema and the MessageQueuesFmt3 format version.
        /// </summary>
        private void DeployCoreMessageQueues(string path)
        {
            try
            {
                CoreMessageQueuesDocument = LoadAndValidateXml(path, EmbeddedXmlSchemas.ControlUnitMessageRouting);
                ValidateCompatibility(DeploymentSetting.ControlUnitMessageRoutingDocument, XmlConstants.MessageQueuesFmt3);
                mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(Deploy)} - successfully loaded and validated core message queues configuration document."));
                DeserializeCoreMessageRouting();
                // Routes may be absent from a valid document, so the logged count falls back to 0
                // instead of throwing.
                mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(Deploy)} - successfully deserialized configuration of {CoreMessageRouting.Routes?.Items.Count ?? 0} Core message queues."));
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Deploy)} - Load and validation of the core message queues configuration failed."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// The subscription index has to be built before the item list, because GetDependentApi
        /// reads MessageSubscription for every item. With no core items, neither step runs, and
        /// DeploymentItems keeps whatever value it had before.
        /// </summary>
        private bool CreateDeploymentStructure()
        {
            try
            {
                if (HasGatewayCoreItems)
                {
                    CreateMessageSubscriptionList();
                    DeploymentItems = CreateDeployItemList();
                }

                return HasDeploymentItems;
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(CreateDeploymentStructure)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Produces one entry per deserialized item, in document order. Any exception from a helper
        /// is wrapped once more here.
        /// </summary>
        private IList<IDeploymentItem> CreateDeployItemList()
        {
            try
            {
                var coreEntities = new List<IDeploymentItem>();
                if (HasGatewayCoreItems)
                {
                    foreach (var item in DeployItems.Items)
                    {
                        var coreEntity = GetDeploymentItem(item);
                        coreEntity.PublishedApi = GetPublishedApi(item);
                        coreEntity.DependencyApi = GetDependentApi(item);
                        // Replaces the UnDeployed state set by GetDeploymentItem, so every item in
                        // the finished list starts as Idle.
                        coreEntity.State = DeployItemState.Idle;
                        coreEntities.Add(coreEntity);
                    }
                }

                return coreEntities;
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(CreateDeployItemList)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Copies the configurator fields one to one and puts the four library fields into a
        /// DeploymentLibrary source descriptor. Both API properties are left null here and are
        /// filled in by CreateDeployItemList.
        /// </summary>
        private Deployment.DeploymentItem GetDeploymentItem(Deserialized.DeploymentItem configuratorItem)
        {
            try
            {
                var deploymentElement = new Deployment.DeploymentItem
                {
                    IsTerminating = false,
                    State = DeployItemState.UnDeployed,
                    Name = configuratorItem.ItemName,
                    GUID = configuratorItem.GUID,
                    Item = configuratorItem.Item,
                    Contract = configuratorItem.ItemContract,
                    ConnectRequired = configuratorItem.ConnectRequired,
                    Imported = configuratorItem.Imported,
                    SourceDescriptor = null,
                    PublishedApi = null,
                    DependencyApi = null
                };

                deploymentElement.SourceDescriptor = new DeploymentLibrary
                {
                    Name = configuratorItem.LibraryName,
                    Location = configuratorItem.LibraryPath,
                    Pattern = configuratorItem.LibraryPattern,
                    RequiredVersion = configuratorItem.LibraryVersionRequired
                };
                return deploymentElement;
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDeploymentItem)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Builds an API named "&lt;ItemName&gt;Publication" with Routing distribution and one
        /// factory whose Name and GUID are both ItemApiFactory. Queues stays null when no routes
        /// exist at all, and becomes an empty list when routes exist but none is owned by this
        /// item. Each sink of each owned route becomes one Supplier queue.
        /// </summary>
        private IDeploymentApi GetPublishedApi(Deserialized.DeploymentItem configuratorItem)
        {
            try
            {
                var deploymentApi = new DeploymentApi
                {
                    Name = FormattableString.Invariant($"{configuratorItem.ItemName}Publication"),
                    Distribution = @"Routing",
                    ApiDescriptor = null,
                    Factories = null,
                    Queues = null
                };

                deploymentApi.Factories = new List<IDeploymentFactory>();
                deploymentApi.Factories.Add(new DeploymentFactory { Name = configuratorItem.ItemApiFactory, GUID = configuratorItem.ItemApiFactory });

                if (HasGatewayCoreQueues)
                {
                    // Ownership is matched by exact, case-sensitive string equality between the
                    // route Owner and the item name.
                    var messageRoutes = CoreMessageRouting.Routes.Items.Where(x => x.Owner == configuratorItem.ItemName).ToList();
                    deploymentApi.Queues = new List<IDeploymentQueue>();
                    foreach (var route in messageRoutes)
                    {
                        foreach (var sink in route.RouteSinks)
                        {
                            // Name, GUID and GUID2 all take the sink name, and a sink with no
                            // channel gets "Any".
                            var queue = new DeploymentQueue
                            {
                                Owner = route.Owner,
                                Type = @"Supplier",
                                Channel = sink.Channel ?? "Any",
                                Routing = true,
                                Name = sink.Name,
                                GUID = sink.Name,
                                GUID2 = sink.Name,
                                RoutedMessages = null,
                                Capacity = sink.Capacity,
                                Monitoring = sink.Monitoring,
                                WarningLevel = sink.WarningLevel,
                                ErrorLevel = sink.ErrorLevel
                            };

                            // The three limits arrive as strings and must all parse as uint for
                            // monitoring to stay on. For example, Capacity "500", ErrorLevel "400"
                            // and WarningLevel "300" pass every check without a warning.
                            if (queue.Monitoring)
                            {
                                if (uint.TryParse(queue.Capacity, out uint capacity) && uint.TryParse(queue.ErrorLevel, out uint high) && uint.TryParse(queue.WarningLevel, out uint low))
                                {
                                    // Inconsistent limits are only logged and the values are kept
                                    // as given. With capacity 300 and error level 350, the
                                    // error-overrides-capacity warning is logged and monitoring
                                    // stays on.
                                    if (high > capacity)
                                    {
                                        mCoreLog.LogWarning(FormattableString.Invariant($"Monitoring settings for {queue.Name} - Error level [{high}] overrides Capacity [{capacity}]."));
                                    }
                                    if (low > capacity)
                                    {
                                        mCoreLog.LogWarning(FormattableString.Invariant($"Monitoring settings for {queue.Name} - Warning level [{low}] overrides Capacity [{capacity}]."));
                                    }
                                    if (low > high)
                                    {
                                        mCoreLog.LogWarning(FormattableString.Invariant($"Monitoring settings for {queue.Name} - Warning level [{low}] overrides Error level [{high}]."));
                                    }
                                    // Floor check: one warning if any value is below its
                                    // threshold. Warning 80, error 200 and capacity 400 trigger it
                                    // through the warning level alone.
                                    if (low < 100 || high < 150 || capacity < 200)
                                    {
                                        mCoreLog.LogWarning(FormattableString.Invariant($"Low monitoring settings for {queue.Name} - Warning level [{low}], Error level [{high}], Capacity [{capacity}]."));
                                    }
                                }
                                else
                                {
                                    // Reached for a null, empty, negative or non-numeric value in
                                    // any of the three fields; the queue is still created, only
                                    // without monitoring.
                                    mCoreLog.LogError(FormattableString.Invariant($"Failed to resolve monitoring settings. Monitoring disabled for {queue.Name}. "));
                                    queue.Monitoring = false;
                                }
                            }

                            // RoutedMessages lists the subscription names. Subscriptions maps each
                            // name to its accepted publisher names, with an empty list when none
                            // are declared. If one sink lists the same subscription name twice,
                            // Dictionary.Add throws ArgumentException, which fails the whole
                            // deployment.
                            queue.RoutedMessages = new List<string>();
                            queue.Subscriptions = new Dictionary<string, IList<string>>();
                            foreach (var subscription in sink.Subscriptions?.Items ?? new List<MessageSubscription>())
                            {
                                queue.RoutedMessages.Add(subscription.Name);
                                var publishers = subscription.AcceptedPublishers?.Items?.Select(x => x.Name).ToList();
                                var selectedPublishers = publishers ?? new List<string>();
                                queue.Subscriptions.Add(subscription.Name, selectedPublishers);
                            }

                            deploymentApi.Queues.Add(queue);
                        }
                    }
                }

                return deploymentApi;
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetPublishedApi)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Builds an API named "&lt;ItemName&gt;Dependency" with an empty factory list and no
        /// Distribution set. For every subscriber that accepts this item as publisher, it adds a
        /// Deposit queue owned by the item and named "&lt;sink&gt;Deposit". Queues stays null
        /// unless routing exists and the subscription index has entries.
        /// </summary>
        private IDeploymentApi GetDependentApi(Deserialized.DeploymentItem configuratorItem)
        {
            try
            {
                var deploymentApi = new DeploymentApi
                {
                    Name = FormattableString.Invariant($"{configuratorItem.ItemName}Dependency"),
                    ApiDescriptor = null,
                    Factories = null,
                    Queues = null
                };

                deploymentApi.Factories = new List<IDeploymentFactory>();

                if (HasGatewayCoreQueues)
                {
                    // MessageSubscription is null when routing had no Routes element; the
                    // null-conditional then gives null, which compares as not greater than 0.
                    if (MessageSubscription?.Count > 0)
                    {
                        deploymentApi.Queues = new List<IDeploymentQueue>();
                        var messageSubscription = MessageSubscription.Values.ToList();
                        foreach (var subscription in messageSubscription)
                        {
                            // Selects the subscribers of this message whose accepted publishers
                            // include this item, meaning the item feeds that sink.
                            var receivingSinks = subscription.Where(x => x.SourceIdentities.Contains(configuratorItem.ItemName)).ToList();
                            foreach (var sink in receivingSinks)
                            {
                                var queue = new DeploymentQueue
                                {
                                    Owner = configuratorItem.ItemName,
                                    Name = FormattableString.Invariant($"{sink.SinkIdentifier}Deposit"),
                                    GUID = sink.SinkIdentifier,
                                    GUID2 = FormattableString.Invariant($"{sink.SinkIdentifier}Deposit"),
                                    Type = @"Deposit",
                                    Channel = sink.SinkChannel,
                                    Routing = true,
                                };

                                // Prevents duplicates when one sink accepts this item for several
                                // messages. If sink "S1" subscribes to messages A and B, both
                                // accepting item "P", P gets a single "S1Deposit" queue. Owner is
                                // always this item and GUID is only the sink name, so same-named
                                // sinks on different routes with the same channel also merge into
                                // one queue.
                                if (deploymentApi.Queues.Where(x => x.Owner == queue.Owner).Where(x => x.GUID == queue.GUID).Where(x => x.Channel == queue.Channel).ToList().Count <= 0)
                                {
                                    deploymentApi.Queues.Add(queue);
                                }
                            }
                        }
                    }
                }

                return deploymentApi;
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetDependentApi)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Walks route, then sink, then subscription, then accepted publisher, and indexes
        /// subscribers under each message name. A subscription that declares no accepted publishers
        /// adds nothing to the index. Example: route "R", sink "S", message "M" with publishers P1
        /// and P2. The first pass creates M with subscriber R.S accepting {P1}; the second pass
        /// finds R.S and extends it to {P1, P2}.
        /// </summary>
        private void CreateMessageSubscriptionList()
        {
            try
            {
                // Without Routes the method returns before any assignment, so MessageSubscription
                // keeps its earlier value, which is null on first use.
                if (CoreMessageRouting?.Routes == null)
                {
                    this.mCoreLog.LogWarning(FormattableString.Invariant($"{nameof(CreateMessageSubscriptionList)} - no message routing defined."));
                    return;
                }

                // Each call starts a new dictionary, so earlier index contents are replaced rather
                // than merged.
                MessageSubscription = new Dictionary<string, IList<ISubscription>>();
                foreach (var route in CoreMessageRouting.Routes.Items)
                {
                    foreach (var sink in route.RouteSinks)
                    {
                        foreach (var subscription in sink.Subscriptions?.Items ?? new List<MessageSubscription>())
                        {
                            foreach (var publisher in subscription.AcceptedPublishers?.Items ?? new List<AcceptedPublisher>())
                            {
                                if (MessageSubscription.ContainsKey(subscription.Name))
                                {
                                    // A subscriber is identified by route owner plus sink name;
                                    // the channel is not part of this match.
                                    var existing = MessageSubscription[subscription.Name].Where(x => x.RouteIdentifier == route.Owner).Where(x => x.SinkIdentifier == sink.Name).ToList();
                                    if (existing.Count == 0)
                                    {
                                        var knownPublishers = new List<string>() { publisher.Name };
                                        // First subscriber for an already known message; a sink
                                        // without a channel is recorded as "Any".
                                        ISubscription newSubscription = new Subscription(route.Owner, sink.Name, knownPublishers) { SinkChannel = sink.Channel ?? "Any" };
                                        MessageSubscription[subscription.Name].Add(newSubscription);
                                        mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateMessageSubscriptionList)} - [existing {subscription.Name}] added new subscriber '{route.Owner}.{sink.Name}.{sink.Channel}' and publisher '{publisher.Name}'."));
                                    }
                                    else
                                    {
                                        // Extends the publisher list returned by the matched
                                        // subscriber's SourceIdentities, skipping names that are
                                        // already present.
                                        var knownPublishers = existing[0].SourceIdentities;
                                        if (!knownPublishers.Contains(publisher.Name))
                                        {
                                            knownPublishers.Add(publisher.Name);
                                            mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateMessageSubscriptionList)} - [existing {subscription.Name}] and subscriber '{route.Owner}.{sink.Name}.{sink.Channel}' added publisher '{publisher.Name}'."));
                                        }
                                    }
                                }
                                else
                                {
                                    // First sighting of this message name: its list starts with
                                    // this subscriber, which accepts this one publisher.
                                    var knownPublishers = new List<string>() { publisher.Name };
                                    ISubscription newSubscription = new Subscription(route.Owner, sink.Name, knownPublishers) { SinkChannel = sink.Channel ?? "Any" };
                                    var subscriptions = new List<ISubscription>() { newSubscription };
                                    MessageSubscription.Add(subscription.Name, subscriptions);
                                    mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateMessageSubscriptionList)} - [new {subscription.Name}] new subscriber '{route.Owner}.{sink.Name}.{sink.Channel}' added publisher '{publisher.Name}'."));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(CreateMessageSubscriptionList)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// With XmlResolver set to null, external references are not fetched while loading.
        /// XmlSchema.Read and Validate receive no event handler, so schema errors and validation
        /// errors surface as exceptions rather than callbacks.
        /// </summary>
        private static IXPathNavigable LoadAndValidateXml(Stream xmlStream, Stream schemaStream)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(xmlStream);
            var schema = XmlSchema.Read(schemaStream, null);
            doc.Schemas.Add(schema);
            doc.Validate(null);
            return doc;
        }

        private static IXPathNavigable LoadAndValidateXml(Stream xmlStream, EmbeddedXmlSchemas schema)
        {
            // The resource name is built from the enum member name, so ControlUnitDeployItems maps
            // to "Mimera.GatewayCoreConfiguration.ControlUnitDeployItems.xsd".
            // GetManifestResourceStream returns null when no resource matches, and reading the
            // schema then fails.
            var resourceName = FormattableString.Invariant($"Mimera.GatewayCoreConfiguration.{schema}.xsd");
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                return LoadAndValidateXml(xmlStream, stream);
            }
        }

        /// <summary>
        /// The file stream is disposed once loading finishes; the document is kept fully in memory
        /// from then on.
        /// </summary>
        private static IXPathNavigable LoadAndValidateXml(string xmlPath, EmbeddedXmlSchemas schema)
        {
            using (var stream = File.OpenRead(xmlPath))
            {
                return LoadAndValidateXml(stream, schema);
            }
        }

        /// <summary>
        /// Selects the node at the XmlConstants.DeploymentItems path and deserializes its OuterXml
        /// into DeployItems. Each item then gets UpdateUnresolvedProperties, which finishes its
        /// set-up after deserialization. A missing node throws GatewayFatalErrorException, which
        /// DeployCoreItems wraps.
        /// </summary>
        private void DeserializeCoreItems()
        {
            var docNavigator = CoreItemsDocument.CreateNavigator();
            if (docNavigator == null)
            {
                throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Deploy)} - deserialization of configuration document failed."), mCoreLog, LogLevel.Critical);
            }

            var docElement = docNavigator.SelectSingleNode(XmlConstants.DeploymentItems);
            if (docElement == null)
            {
                throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Deploy)} - deserialization of configuration document failed."), mCoreLog, LogLevel.Critical);
            }

            var serializer = new XmlSerializer(typeof(DeploymentItems));
            using (TextReader reader = new StringReader(docElement.OuterXml))
            {
                DeployItems = (DeploymentItems)serializer.Deserialize(reader);
            }

            DeployItems?.Items?.ForEach(item => item.UpdateUnresolvedProperties());
        }

        /// <summary>
        /// Same pattern as DeserializeCoreItems, but for the XmlConstants.MessageRouting node and
        /// without a per-item post-processing step.
        /// </summary>
        private void DeserializeCoreMessageRouting()
        {
            var docNavigator = CoreMessageQueuesDocument.CreateNavigator();
            if (docNavigator == null)
            {
                throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Deploy)} - deserialization of configuration document failed."), mCoreLog, LogLevel.Critical);
            }

            var docElement = docNavigator.SelectSingleNode(XmlConstants.MessageRouting);
            if (docElement == null)
            {
                throw new GatewayFatalErrorException(FormattableString.Invariant($"{nameof(Deploy)} - deserialization of configuration document failed."), mCoreLog, LogLevel.Critical);
            }

            var serializer = new XmlSerializer(typeof(MessageRouting));
            using (TextReader reader = new StringReader(docElement.OuterXml))
            {
                CoreMessageRouting = (MessageRouting)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Accepts only the two document settings; any other value throws
        /// ArgumentOutOfRangeException, which is wrapped. A document that was never loaded is null,
        /// so the call on it throws and is wrapped as well.
        /// </summary>
        private bool HasConfiguration(DeploymentSetting deploymentType)
        {
            try
            {
                IXPathNavigable doc;
                switch (deploymentType)
                {
                    case DeploymentSetting.ControlUnitDeployItemsDocument:
                        doc = CoreItemsDocument;
                        break;
                    case DeploymentSetting.ControlUnitMessageRoutingDocument:
                        doc = CoreMessageQueuesDocument;
                        break;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(deploymentType), deploymentType, null);
                }

                // Any non-empty inner markup counts as configuration present.
                return !string.IsNullOrEmpty(doc.CreateNavigator()?.InnerXml);
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(HasConfiguration)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Reads the version attribute of the first Format element found anywhere in the document,
        /// in document order. The "Failed to get format" exception for a missing document or Format
        /// element is thrown inside the try, so it reaches the caller wrapped in the generic
        /// exception.
        /// </summary>
        private string GetConfigurationFormat(DeploymentSetting deploymentType)
        {
            try
            {
                if (HasConfiguration(deploymentType))
                {
                    IXPathNavigable doc;
                    switch (deploymentType)
                    {
                        case DeploymentSetting.ControlUnitDeployItemsDocument:
                            doc = CoreItemsDocument;
                            break;
                        case DeploymentSetting.ControlUnitMessageRoutingDocument:
                            doc = CoreMessageQueuesDocument;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(deploymentType), deploymentType, null);
                    }
                    var deployFmtVersion = doc.CreateNavigator()?.SelectSingleNode(@"//Format");
                    if (deployFmtVersion != null)
                    {
                        // GetAttribute returns an empty string rather than null when the attribute
                        // is absent.
                        return deployFmtVersion.GetAttribute(@"version", @"");
                    }
                }
                throw new GatewayDeploymentException(FormattableString.Invariant($" {nameof(GetConfigurationFormat)} - Failed to get {deploymentType} format."), mCoreLog, LogLevel.Critical);
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetConfigurationFormat)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// The actual version comes from the loaded document's Format element and is compared with
        /// the constant the caller passes in. Any difference, in either direction, throws.
        /// </summary>
        private void ValidateCompatibility(DeploymentSetting deploymentType, string requiredFmtVersion)
        {
            try
            {
                var actualFmtVersion = GetConfigurationFormat(deploymentType);
                var msg = FormattableString.Invariant($"{nameof(ValidateCompatibility)} - Actual format version for the {deploymentType} configuration is {actualFmtVersion}; recommended version is {requiredFmtVersion}.");
                if (VersionCompare(requiredFmtVersion, actualFmtVersion, deploymentType) != 0)
                {
                    throw new GatewayDeploymentException(msg, mCoreLog, LogLevel.Critical);
                }
                mCoreLog.LogInformation(msg);
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(ValidateCompatibility)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        /// <summary>
        /// Extracts each run of digits as one part and compares the parts numerically, pairwise, up
        /// to the shorter count, returning 1, -1 or 0. "1.10" against "1.9" gives parts [1,10] and
        /// [1,9], so the result is 1, not the string ordering. "3.0" against "3.0.2" gives 0
        /// because only two parts are compared. "v2-beta" yields the single part [2]. A null
        /// version or a digit run beyond int range throws, and that surfaces wrapped.
        /// </summary>
        private int VersionCompare(string version1, string version2, DeploymentSetting deploymentType)
        {
            try
            {
                var regEx = new Regex(@"([\d]+)");
                var candidate = regEx.Matches(version1);
                var other = regEx.Matches(version2);
                var nrOfCommonParts = Math.Min(candidate.Count, other.Count);
                for (var i = 0; i < nrOfCommonParts; i++)
                {
                    var candidateNumber = int.Parse(candidate[i].Value, CultureInfo.InvariantCulture);
                    var otherNumber = int.Parse(other[i].Value, CultureInfo.InvariantCulture);
                    if (candidateNumber > otherNumber)
                    {
                        return 1;
                    }

                    if (candidateNumber < otherNumber)
                    {
                        return -1;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(VersionCompare)} failed comparing {deploymentType} {version1} with {version2}."), mCoreLog, LogLevel.Critical, ex);
            }
            return 0;
        }

        /// <summary>
        /// Same algorithm as the private overload, with a disposed check in front and an error
        /// message that refers to Core versions; ValidateCoreCompatibility uses this one.
        /// </summary>
        public int VersionCompare(string version1, string version2)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(DocumentManager)}.{nameof(VersionCompare)}()"));
            }

            try
            {
                var regEx = new Regex(@"([\d]+)");
                var candidate = regEx.Matches(version1);
                var other = regEx.Matches(version2);
                var nrOfCommonParts = Math.Min(candidate.Count, other.Count);
                for (var i = 0; i < nrOfCommonParts; i++)
                {
                    var candidateNumber = int.Parse(candidate[i].Value, CultureInfo.InvariantCulture);
                    var otherNumber = int.Parse(other[i].Value, CultureInfo.InvariantCulture);
                    if (candidateNumber > otherNumber)
                    {
                        return 1;
                    }

                    if (candidateNumber < otherNumber)
                    {
                        return -1;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new GatewayDeploymentException(FormattableString.Invariant($"{nameof(VersionCompare)} failed comparing Core version {version1} with {version2}."), mCoreLog, LogLevel.Critical, ex);
            }
            return 0;
        }

        /// <summary>
        /// Reads the flag under DisposeLock, so the value is the same one Dispose(bool) writes
        /// under that lock.
        /// </summary>
        private bool IsDisposed
        {
            get
            {
                lock (DisposeLock) { return mDisposed; }
            }
        }

        /// <summary>
        /// SuppressFinalize stops the finalizer from running again after an explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The finalizer passes false, so it only sets the disposed flag and leaves the managed
        /// lists untouched.
        /// </summary>
        ~DocumentManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// IsDisposed takes DisposeLock again on the same thread; Monitor locks are reentrant, so
        /// this does not deadlock. A second call finds the flag set and does nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (DisposeLock)
            {
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        // Clears the lists in place, so any holder of the same list objects sees
                        // them empty. DeploymentItems and MessageSubscription are not cleared.
                        DeployItems?.Items.Clear();
                        CoreMessageRouting?.Routes?.Items.Clear();
                    }

                    // indicate that the instance has been disposed.
                    mDisposed = true;
                }
            }
        }
    }
}
