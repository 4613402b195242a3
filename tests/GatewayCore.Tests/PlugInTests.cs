/*
 * Defines MEF-exported test plug-ins and tests that take them through the gateway's plug-in check,
 * loading and life cycle. Source, Failing and Mismatched are data-source adapters built on
 * TestAdapter. Source takes the data-source API and subscribes to notifications, Failing refuses
 * to initialize, and Mismatched reports a factory name that its item does not publish. Worker is a
 * component that records each broadcast and raises StateChanged on every state set. One test runs
 * a copied control unit against libraries it must refuse; the others deploy the plug-ins behind
 * the check and read their broadcasts, deployment item states and API answers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Component;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.GatewayCore.PDC;
using Xunit;

namespace GatewayCore.Tests
{
    [Export(typeof(IDataSourceAdapter))]
    public sealed class Source : TestAdapter, IDataSourceAdapter
    {
        /// <summary>
        /// Public so that tests can call the gateway API as the adapter sees it; it is set in
        /// Initialize.
        /// </summary>
        public IGatewayDataSource Api;
        public override string Name => "Source";
        /// <summary>
        /// Two capabilities, so that the client can find the source by either one or by both.
        /// </summary>
        public override IList<string> GetCapabilities() => new List<string> { "SendInfo", "SendRuns" };

        public override bool Initialize(IGatewayCoreApiFactory parentFactory)
        {
            State = AdapterState.INITIALIZING;
            Api = parentFactory.GetApiImplementation<IGatewayDataSource>();
            // Asks the gateway which factory its own item publishes, so FactoryName matches the
            // item's ItemApiFactory, as the test checks with SourceFactory.
            FactoryName = Api.GetPublishedApiFactory(GatewayItem.DataSourceAdapter, Name); // as DataLinkAdapter asks
            // This subscription is what lets tests read stop and overload notifications through
            // Instances["Source"].Notifications.
            Api.Notification += OnNotification;
            return true;
        }

        /// <summary>
        /// Not called during the start; a test calls it to make the source findable by contract and
        /// by the Instrument value A1.
        /// </summary>
        public void Register()
        {
            Api.RegisterAdapter(this);
            Api.RegisterAdapterData(this, "Instrument", "A1");
        }
    }

    [Export(typeof(IDataSourceAdapter))]
    public sealed class Failing : TestAdapter, IDataSourceAdapter
    {
        public override string Name => "Failing";
        public override IList<string> GetCapabilities() => new List<string>();
        public override bool Initialize(IGatewayCoreApiFactory parentFactory)
        {
            // Reports a failed state and returns false, which the test expects to make the item
            // undeployable and to stop the gateway.
            State = AdapterState.INITIALIZING_FAILED;
            return false;
        }
    }

    [Export(typeof(IDataSourceAdapter))]
    public sealed class Mismatched : TestAdapter, IDataSourceAdapter
    {
        public override string Name => "Mismatched";
        public override IList<string> GetCapabilities() => new List<string>();
        public override bool Initialize(IGatewayCoreApiFactory parentFactory)
        {
            FactoryName = "OtherFactory"; // not the factory its item publishes
            return true;
        }
    }

    [Export(typeof(IManagedComponent))]
    public sealed class Worker : IManagedComponent
    {
        /// <summary>
        /// Set by the constructor, so it holds the last Worker created; tests read its broadcasts
        /// through it.
        /// </summary>
        public static Worker Instance;
        public readonly List<string> Broadcasts = new List<string>();
        private ComponentState mState;

        public Worker() { Instance = this; }
        public string Name => "Worker";
        public string FactoryName => string.Empty;
        public string ContractName => "WorkerContract";
        public string GetInformation => "<Worker/>";
        public string ErrorInfo => "worker broke";
        public event EventHandler<ComponentStateChangedEventArgs> StateChanged;
        public ComponentState State
        {
            get => mState;
            // Every set raises StateChanged with the new and the old state, even when the value is
            // unchanged; the test expects the deployment item to follow these events.
            set { var old = mState; mState = value; StateChanged?.Invoke(this, new ComponentStateChangedEventArgs(Name, value, old)); }
        }
        public ConfigItem GetConfiguration() => new ConfigItem();
        public bool SetConfiguration(ConfigItem item) => true;
        /// <summary>
        /// Initialize moves only to Init; the three broadcasts then move the state to Loaded, Idle
        /// and Running in turn.
        /// </summary>
        public bool Initialize(IGatewayCoreApiFactory parentFactory) { State = ComponentState.Init; return true; }
        public bool LoadDependencies() => true;
        public void GatewayServicesLoaded(object sender, EventArgs e) => Take("LOADED", ComponentState.Loaded);
        public void GatewayReady(object sender, EventArgs e) => Take("READY", ComponentState.Idle);
        public void GatewayStart(object sender, EventArgs e) => Take("GO", ComponentState.Running);
        public IList<IGatewayCoreGeneralApi> GetPublishedApi() => new List<IGatewayCoreGeneralApi>();
        public IList<string> GetCapabilities() => new List<string>();
        public void Dispose() { }

        private void Take(string broadcast, ComponentState state)
        {
            lock (Broadcasts) Broadcasts.Add(broadcast);
            State = state;
        }
    }

    /// <summary>G4, G5, G6: the plug-in check, loading and life cycle, and the gateway API for plug-ins.</summary>
    public class PlugInTests
    {
        /// <summary>
        /// This assembly's path, which deployment items name as the plug-ins' library; the parts
        /// themselves are handed over through BehindTheCheck.
        /// </summary>
        private static readonly string Library = typeof(PlugInTests).Assembly.Location;

        /// <summary>
        /// One route, Client subscribing to Info from Source, which is enough routing for the
        /// gateway to start.
        /// </summary>
        private const string Routing = @"<ControlUnitMessageRouting><Format version=""3.0.0.0""/><MessageRouting><MessageRoutes>
  <MessageRoute Owner=""Client""><RouteSink Name=""ClientQueue""><MessageSubscriptions><MessageSubscription Name=""Info""><AcceptedPublishers><AcceptedPublisher Name=""Source""/></AcceptedPublishers></MessageSubscription></MessageSubscriptions></RouteSink></MessageRoute>
</MessageRoutes></MessageRouting></ControlUnitMessageRouting>";

        [Fact]
        public void ControlUnitRefusesUnsignedAndMissingLibrariesSaysWhyAndStops()
        {
            // Builds a private control unit: the output folder's files without the xUnit runner, a
            // manifest whose data folder is this folder, and deploy items naming a copy of this
            // assembly and a library in a folder that is never created.
            var folder = Path.Combine(Path.GetTempPath(), "cu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Configuration"));
            Directory.CreateDirectory(Path.Combine(folder, "Adapters"));
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => !Path.GetFileName(f).StartsWith("xunit", StringComparison.Ordinal)))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            var unsigned = Path.Combine(folder, "Adapters", "Unsigned.dll");
            var missing = Path.Combine(folder, "Missing");
            // The copied test assembly is the library the check is expected to refuse.
            File.Copy(Library, unsigned);
            File.WriteAllText(Path.Combine(folder, "Configuration", "Manifest.xml"), $"<ControlUnitManifest><DataDirectory><Path>{folder}</Path></DataDirectory>"
                + "<RequiredConfiguration><FileName>DeployItems.xml</FileName></RequiredConfiguration><OptionalConfiguration><FileName>MessageRouting.xml</FileName></OptionalConfiguration></ControlUnitManifest>");
            File.WriteAllText(Path.Combine(folder, "Configuration", "DeployItems.xml"), BehindTheCheck.Deployment(
                BehindTheCheck.Item("DataSourceAdapter", "Unsigned", "UnsignedFactory", unsigned), BehindTheCheck.Item("DataSourceAdapter", "Missing", "MissingFactory", Path.Combine(missing, "Missing.dll"))));
            File.WriteAllText(Path.Combine(folder, "Configuration", "MessageRouting.xml"), Routing);

            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(folder, "Mimera.ControlUnit.exe")}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // No input is sent: the refusals alone are expected to end the run with exit code
                // 0 within a minute.
                process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
            // The core log lives under a Mimera.ControlUnit subfolder of the data directory the
            // manifest names.
            var coreLog = File.ReadAllText(Path.Combine(folder, "Mimera.ControlUnit", "Logs", "CoreLog.txt"));
            Assert.Contains("Exception occurred in method IsSigned. ---> System.DllNotFoundException: wintrust.dll", coreLog);
            Assert.Contains($"adapter directory \"{missing}\" does not exist.", coreLog);
            Assert.Contains("in DataSourceAdapterService: LoadAdapters(): loading aborted.", coreLog);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PlugInsBehindTheCheckGoThroughLoadedReadyGoAndUseTheGatewayApi()
        {
            // Both adapters are handed to the loaders, and the deployment names both in this
            // assembly.
            using (BehindTheCheck.Enter(typeof(Source), typeof(Client)))
            using (var gateway = Gateway.Start(BehindTheCheck.Deployment(BehindTheCheck.Item("DataSourceAdapter", "Source", "SourceFactory", Library),
                BehindTheCheck.Item("ClientAdapter", "Client", "ClientFactory", Library)), Routing))
            {
                Assert.True(gateway.Reached(GatewayState.Started));
                var source = (Source)TestAdapter.Instances["Source"];
                var client = (Client)TestAdapter.Instances["Client"];
                // Each adapter records the broadcasts it receives in order; TestAdapter.Instances
                // maps names to the instances the loaders created.
                Assert.Equal(new[] { "LOADED", "READY", "GO" }, source.Broadcasts);
                Assert.Equal(new[] { "LOADED", "READY", "GO" }, client.Broadcasts);
                Assert.Equal(DeployItemState.Active, source.Api.GetDeploymentItemByName(GatewayItem.DataSourceAdapter, "Source").State);
                Assert.Equal(DeployItemState.Active, source.Api.GetDeploymentItemByName(GatewayItem.ClientAdapter, "Client").State);
                Assert.Equal(("SourceFactory", "ClientFactory"), (source.FactoryName, client.FactoryName));

                // G6: each finds the other by capability; once the source registers itself, the client finds it by contract and data.
                Assert.Same(client, Assert.Single(source.Api.GetAdapters(new List<string> { "ShowDashboardInfo" })));
                Assert.Same(source, Assert.Single(client.Api.GetAdapters(new List<string> { "SendInfo" })));
                Assert.Same(source, Assert.Single(client.Api.GetAdapters(new List<string> { "SendInfo", "SendRuns" }))); // once, though it has both
                // A separate AdapterService with no parent shows the same single result for an
                // adapter that matches both capabilities.
                var service = new AdapterService(null);
                service.AddAdapter(source);
                Assert.Same(source, Assert.Single(service.GetAdaptersByCapabilities(new List<string> { "SendInfo", "SendRuns" })));
                source.Register();
                Assert.Same(source, Assert.Single(client.Api.GetDataSourceAdaptersByContractName("SourceContract")));
                Assert.Same(source, Assert.Single(client.Api.GetDataSourceAdapterByDataValue("SourceContract", "Instrument", "A1")));
                // Assert.Same requires the very same configuration instances, not equal copies.
                Assert.Same(source.Configuration, source.Api.GetAdapterConfiguration("Source"));
                Assert.Same(client.Configuration, client.Api.GetAdapterConfiguration("Client"));

                var information = new XmlDocument();
                information.LoadXml(client.Api.GetInformation());
                // The information XML must carry the gateway version and list each adapter under
                // its item type.
                Assert.NotNull(information.SelectSingleNode("/Information/Gateway/@version"));
                Assert.NotNull(information.SelectSingleNode("//DataSourceAdapter/Source"));
                Assert.NotNull(information.SelectSingleNode("//ClientAdapter/Client"));

                var data = new XmlDocument();
                data.LoadXml("<Settings port=\"9000\" />");
                // Stored data must read back as a document whose port attribute holds the stored
                // value.
                source.Api.StoreAdapterData("Source", data.CreateNavigator());
                Assert.Equal("9000", source.Api.LoadAdapterData("Source").CreateNavigator().SelectSingleNode("//@port").Value);

                // An adapter's stop request returns true and must reach the gateway as exactly one
                // RequestStopOfGateway notification that quotes the reason.
                Assert.True(source.Api.StopRequest("source is done"));
                Assert.True(gateway.StopRequested.WaitOne(30000));
                lock (source.Notifications)
                {
                    var stop = Assert.Single(source.Notifications, n => n.Notification == GatewayNotification.RequestStopOfGateway);
                    Assert.Contains("Received StopRequest from an adapter: source is done.", stop.HelpText);
                }
            }
        }

        /// <summary>
        /// A refused Initialize and a mismatched factory name are both expected to end the same
        /// way.
        /// </summary>
        [Theory]
        [InlineData(typeof(Failing))]
        [InlineData(typeof(Mismatched))]
        public void AdapterThatFailsToLoadIsUndeployableAndStopsTheGateway(Type adapter)
        {
            using (BehindTheCheck.Enter(adapter))
            using (var gateway = Gateway.Start(BehindTheCheck.Deployment(BehindTheCheck.Item("DataSourceAdapter", adapter.Name, adapter.Name + "Factory", Library)), Routing))
            {
                Assert.True(gateway.StopRequested.WaitOne(30000));
                Assert.False(gateway.Core.IsStarted);
                var api = BehindTheCheck.Api<IGatewayDataSource>("GatewayDataSourceAPIFactory");
                Assert.Equal(DeployItemState.Undeployable, api.GetDeploymentItemByName(GatewayItem.DataSourceAdapter, adapter.Name).State);
                // An adapter that did not load must receive no broadcasts.
                Assert.Empty(TestAdapter.Instances[adapter.Name].Broadcasts);
            }
        }

        [Fact]
        public void ComponentStateChangesReachItsItemAndAFailureStopsTheGateway()
        {
            // The component is deployed on its own, with this class's routing.
            using (BehindTheCheck.Enter(typeof(Worker)))
            using (var gateway = Gateway.Start(BehindTheCheck.Deployment(BehindTheCheck.Item("Component", "Worker", "WorkerFactory", Library)), Routing))
            {
                Assert.True(gateway.Reached(GatewayState.Started));
                Assert.Equal(new[] { "LOADED", "READY", "GO" }, Worker.Instance.Broadcasts);
                var api = BehindTheCheck.Api<IGatewayComponentManager>("GatewayComponentAPIFactory");
                var item = api.GetDeploymentItemByName(GatewayItem.Component, "Worker");
                Assert.Equal(DeployItemState.Active, item.State);

                // Setting Worker's state raises StateChanged, and the item is expected to follow
                // at once, Paused to Paused and Failed to Failed; a failure also starts the
                // gateway's stop transition.
                Worker.Instance.State = ComponentState.Paused;
                Assert.Equal(DeployItemState.Paused, item.State);
                Worker.Instance.State = ComponentState.Failed;
                Assert.Equal(DeployItemState.Failed, item.State);
                Assert.True(gateway.Reached(GatewayState.GatewayStopTransitionStarted));
            }
        }
    }
}
