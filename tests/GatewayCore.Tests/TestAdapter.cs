/*
 * Test plug-in that runs through the adapter life cycle and records everything that reaches it.
 * Each instance registers itself in the static Instances map under its Name when constructed, so a
 * test can find the adapter that composition created. Each of the three gateway events appends a
 * marker to Broadcasts and then advances State, which raises StateChanged. Values posted through
 * the published IGatewayAccess end up in Posts. Client, exported as IClientAdapter, gets its
 * IGatewayClient from the parent factory during Initialize, asks it for the published API factory
 * name and moves to ServiceInitialized.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.GatewayCoreAbstractApi;

namespace GatewayCore.Tests
{
    /// <summary>
    /// A plug-in of the tests' own that goes through its life cycle as CADashboard and DataLinkAdapter do and records what reaches it: broadcasts,
    /// notifications and what is posted to its published API (IGatewayAccess, as the DataLinkAdapter posts to the dashboards).
    /// Linked into the adapter tests.
    /// </summary>
    public abstract class TestAdapter : IAdapter, IGatewayAccess
    {
        /// <summary>
        /// Static, so it is shared across all tests in the process and locked on itself. A later
        /// instance with the same Name replaces the earlier entry.
        /// </summary>
        public static readonly Dictionary<string, TestAdapter> Instances = new Dictionary<string, TestAdapter>();
        /// <summary>
        /// Each recording list is locked on itself when written, because gateway events and posts
        /// may arrive on other threads.
        /// </summary>
        public readonly List<string> Broadcasts = new List<string>();
        public readonly List<GatewayNotificationEventArgs> Notifications = new List<GatewayNotificationEventArgs>();
        public readonly List<string> Posts = new List<string>();
        public readonly ConfigItem Configuration = new ConfigItem();
        /// <summary>
        /// Holds the default AdapterState value until the first assignment.
        /// </summary>
        private AdapterState mState;

        /// <summary>
        /// Name is virtual and is read here before the subclass constructor runs, so an override
        /// must not depend on subclass fields. Client returns a constant, so this works.
        /// </summary>
        protected TestAdapter() { lock (Instances) Instances[Name] = this; }
        public abstract string Name { get; }
        public string FactoryName { get; protected set; }
        /// <summary>
        /// For Client this gives "ClientContract".
        /// </summary>
        public string ContractName => Name + "Contract";
        public string GetInformation => $"<{Name}/>";
        public string ErrorInfo => string.Empty;
        public event EventHandler<AdapterStateChangedEventArgs> StateChanged;
        public AdapterState State
        {
            get => mState;
            // The old value is captured before it is overwritten, so handlers receive both states.
            // The event fires on every assignment, even when the value does not change.
            set { var old = mState; mState = value; StateChanged?.Invoke(this, new AdapterStateChangedEventArgs(Name, value, old)); }
        }
        public ConfigItem GetConfiguration() => Configuration;
        public bool SetConfiguration(ConfigItem item) => true;
        public abstract bool Initialize(IGatewayCoreApiFactory parentFactory);
        public bool LoadDependencies() => true;
        /// <summary>
        /// LOADED maps to ServicesLoaded, READY to ServiceReady, and GO to Active.
        /// </summary>
        public void GatewayServicesLoaded(object sender, EventArgs e) => Take("LOADED", AdapterState.ServicesLoaded);
        public void GatewayReady(object sender, EventArgs e) => Take("READY", AdapterState.ServiceReady);
        public void GatewayStart(object sender, EventArgs e) => Take("GO", AdapterState.Active);
        public IList<IGatewayCoreGeneralApi> GetPublishedApi() => new List<IGatewayCoreGeneralApi> { this };
        public void Post(object incomingValue) => Post(incomingValue, null);
        /// <summary>
        /// A null description concatenates as empty, so Post(5) records " 5" with a leading space.
        /// </summary>
        public void Post(object incomingValue, string description) { lock (Posts) Posts.Add(description + " " + incomingValue); }
        public abstract IList<string> GetCapabilities();
        public void Dispose() { }
        protected void OnNotification(object sender, GatewayNotificationEventArgs e) { lock (Notifications) Notifications.Add(e); }

        private void Take(string broadcast, AdapterState state)
        {
            // The broadcast is recorded before State changes, so a StateChanged handler already
            // sees the marker in Broadcasts.
            lock (Broadcasts) Broadcasts.Add(broadcast);
            State = state;
        }
    }

    /// <summary>A client adapter with the dashboards' capability.</summary>
    [Export(typeof(IClientAdapter))]
    public sealed class Client : TestAdapter, IClientAdapter
    {
        public IGatewayClient Api;
        public override string Name => "Client";
        public override IList<string> GetCapabilities() => new List<string> { "ShowDashboardInfo" };

        public override bool Initialize(IGatewayCoreApiFactory parentFactory)
        {
            Api = parentFactory.GetApiImplementation<IGatewayClient>();
            // The returned factory name is kept in FactoryName so tests can assert on what the
            // gateway answered.
            FactoryName = Api.GetPublishedApiFactory(GatewayItem.Adapter, Name); // as CADashboard asks
            State = AdapterState.ServiceInitialized;
            return true;
        }
    }
}
