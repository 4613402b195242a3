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

        // Queue-owning items of the deployment.
        Supplier,
        Mediator,
        Consumer,
        Depository,
        Inbound,
        Share,
        Channel,
        Factory,
        Replicate,

        // Plug-ins.
        DataSourceAdapter,
        /// <summary>Joins the data-source loader's name with <see cref="DataSourceAdapter"/>.</summary>
        DataSource = DataSourceAdapter,
        ClientAdapter,
        /// <summary>Joins the client loader's name with <see cref="ClientAdapter"/>.</summary>
        GatewayClient = ClientAdapter,
        /// <summary>Joins CADashboard's (a client adapter) name with <see cref="ClientAdapter"/>.</summary>
        Adapter = ClientAdapter,
        AdminAdapter,
        /// <summary>Joins the admin loader's name with <see cref="AdminAdapter"/>.</summary>
        GatewayAdmin = AdminAdapter,
        Component,
        /// <summary>Joins the component loader's name with <see cref="Component"/>.</summary>
        Library = Component
    }
}
