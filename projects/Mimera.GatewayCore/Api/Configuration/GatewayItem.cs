namespace Mimera.GatewayCore.Api.Configuration
{
    /// <summary>
    /// The kind of a deployment item (DeployItems document, element ItemType) and of the plug-ins the loaders load.
    /// </summary>
    public enum GatewayItem
    {
        None,
        /// <summary>Joins AdapterManager's "no item type" with ComponentManager's <see cref="None"/>.</summary>
        Undefined = None,

        /// <summary>
        /// Counting resumes after Undefined = None (0), so Inbound is 1. The plug-in kinds end up
        /// as DataSourceAdapter 6, ClientAdapter 7, AdminAdapter 8 and Component 9.
        /// </summary>
        Inbound,
        Share,
        Channel,
        Factory,
        Replicate,

        // Plug-ins; they own the queues and hold the router tickets.
        DataSourceAdapter,
        /// <summary>Joins the data-source loader's name with <see cref="DataSourceAdapter"/>.</summary>
        DataSource = DataSourceAdapter,
        /// <summary>Joins the router's name (GetValidDeploymentItems) with <see cref="DataSourceAdapter"/>.</summary>
        Supplier = DataSourceAdapter,
        /// <summary>
        /// ClientAdapter is 7 only because Supplier points at DataSourceAdapter, the member just
        /// before. An alias aimed elsewhere would shift this value and every one after it.
        /// </summary>
        ClientAdapter,
        /// <summary>Joins the client loader's name with <see cref="ClientAdapter"/>.</summary>
        GatewayClient = ClientAdapter,
        /// <summary>Joins CADashboard's (a client adapter) name with <see cref="ClientAdapter"/>.</summary>
        Adapter = ClientAdapter,
        /// <summary>Joins the router's name (GetValidDeploymentItems) with <see cref="ClientAdapter"/>.</summary>
        Consumer = ClientAdapter,
        AdminAdapter,
        /// <summary>Joins the admin loader's name with <see cref="AdminAdapter"/>.</summary>
        GatewayAdmin = AdminAdapter,
        /// <summary>Joins the router's name (GetValidDeploymentItems) with <see cref="AdminAdapter"/>.</summary>
        Depository = AdminAdapter,
        Component,
        /// <summary>Joins the component loader's name with <see cref="Component"/>.</summary>
        Library = Component,
        /// <summary>Joins the router's name (GetValidDeploymentItems) with <see cref="Component"/>.</summary>
        Mediator = Component
    }
}
