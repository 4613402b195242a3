namespace Mimera.GatewayCore.Api.Configuration
{
    /// <summary>
    /// The deployment state of a deployment item.
    /// </summary>
    public enum DeployItemState
    {
        /// <summary>
        /// None is 0, the default, so an item whose State was never set reads None, not Idle.
        /// </summary>
        None,
        /// <summary>
        /// UnDeployed is 1. Idle follows as 2, and Undefined and Configured share that value, so
        /// Loaded is 3 and Dispatched is 4.
        /// </summary>
        UnDeployed,
        /// <summary>Deployed and ready: DocumentManager leaves every item so.</summary>
        Idle,
        /// <summary>The adapter loader's state before loading: joined with <see cref="Idle"/>.</summary>
        Undefined = Idle,
        /// <summary>The component loader's state before loading: joined with <see cref="Idle"/>.</summary>
        Configured = Idle,
        /// <summary>A loaded plug-in (AdapterManager, ComponentManager).</summary>
        Loaded,
        /// <summary>StartPdc starts when every item is loaded: joined with <see cref="Loaded"/>.</summary>
        Running = Loaded,
        /// <summary>The plug-in took LOADED (AdapterManager, ComponentManager); all items so: READY is broadcast.</summary>
        Dispatched,
        /// <summary>The plug-in took READY; all items so: GO is broadcast.</summary>
        Deployed,
        /// <summary>The plug-in runs; all items so: the gateway is started.</summary>
        Active,
        /// <summary>
        /// From here the numbers run on from Active (6): Inactive 7 up to DepositQueueFailure 24.
        /// These are not ordered by progress, so only equality tests are meaningful.
        /// </summary>
        Inactive,
        Paused,
        PausedAndResumed,
        Suspend,
        Suspended,
        Interrupted,
        Stopped,
        Exited,
        Aborted,
        Failed,
        Undeployable,
        Reclaimed,
        Cleaned,
        Terminate,
        ConfigurationFailure,
        ComponentFailure,
        FetchQueueFailure,
        /// <summary>
        /// This is the last member with its own number (24). A member added after the aliases below
        /// would take the last alias's value plus one, Deployed + 1 = 6, and silently equal Active,
        /// so new states belong above this line.
        /// </summary>
        DepositQueueFailure,
        /// <summary>The admin API's READY trigger: joined with <see cref="Dispatched"/>.</summary>
        Ready = Dispatched,
        /// <summary>The component API's READY trigger: joined with <see cref="Dispatched"/>.</summary>
        ConfigurationSuccess = Dispatched,
        /// <summary>The admin API's GO trigger: joined with <see cref="Deployed"/>.</summary>
        Go = Deployed,
        /// <summary>The client API's GO trigger: joined with <see cref="Deployed"/>.</summary>
        Started = Deployed,
        /// <summary>The component API's GO trigger: joined with <see cref="Deployed"/>.</summary>
        ComponentSuccess = Deployed
    }

    /// <summary>
    /// The configurations the gateway can hold.
    /// </summary>
    public enum ConfigurationType
    {
        /// <summary>The deployment documents (DeployItems and MessageRouting).</summary>
        ConfigXml,
        /// <summary>Joins the gateway's name for its deployment configuration with <see cref="ConfigXml"/>.</summary>
        Gateway = ConfigXml,
        /// <summary>Joins the loaders' name for the deployment configuration with <see cref="ConfigXml"/>.</summary>
        Deployment = ConfigXml
    }

    /// <summary>
    /// The settings the control unit hands to the gateway core.
    /// </summary>
    public enum DeploymentSetting
    {
        /// <summary>
        /// ControlUnitId is 0, the default, so an unset setting reads ControlUnitId. Each alias
        /// points at the member just before it, which keeps the next member's number: 1, 2, 3.
        /// </summary>
        ControlUnitId,
        /// <summary>Joins the gateway's name of the executing program with the control unit's <see cref="ControlUnitId"/>.</summary>
        ExecutingAssembly = ControlUnitId,
        ControlUnitDeployItemsDocument,
        /// <summary>Joins the control unit's mandatory document (the DeployItems) with <see cref="ControlUnitDeployItemsDocument"/>.</summary>
        MandatoryConfiguration = ControlUnitDeployItemsDocument,
        ControlUnitMessageRoutingDocument,
        /// <summary>Joins the control unit's optional document (the MessageRouting) with <see cref="ControlUnitMessageRoutingDocument"/>.</summary>
        OptionalConfiguration = ControlUnitMessageRoutingDocument,
        DataDirectory,
        /// <summary>Joins the control unit's data folder with the gateway's <see cref="DataDirectory"/>.</summary>
        DataDirectoryPath = DataDirectory,
        /// <summary>
        /// TraceLog has no alias and is 4, following DataDirectory (3).
        /// </summary>
        TraceLog
    }

    /// <summary>
    /// The documents whose versions are compared for compatibility.
    /// </summary>
    public enum DeploymentDocument
    {
        /// <summary>
        /// This is the only member, 0, so a default DeploymentDocument always means
        /// GatewayServiceFile.
        /// </summary>
        GatewayServiceFile
    }
}
