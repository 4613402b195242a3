using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Gateway
{
    /// <summary>
    /// Many aliases share one value, so a comparison cannot tell them apart. For example, State ==
    /// Failing is also true after UnexpectedError is set, since both equal Terminating (12).
    /// </summary>
    [DataContract]
    public enum GatewayState
    {
        /// <summary>
        /// Undefined is 0, the default of an unset state. GatewayCore tests the Unknown alias to
        /// detect that no state has been set yet.
        /// </summary>
        [EnumMember]
        Undefined,
        [EnumMember]
        CreateServices,
        [EnumMember]
        ServicesReady,
        [EnumMember]
        Initializing,
        [EnumMember]
        InitConfiguration,
        [EnumMember]
        Initialized,
        [EnumMember]
        DeployConfiguration,
        [EnumMember]
        InitQueues,
        [EnumMember]
        InitRouting,
        /// <summary>
        /// The values rise along the startup order: Undefined 0, Initialized 5, Loading 9, Loaded
        /// 10, Started 11. Inserting a member shifts every later value and every alias defined on
        /// it.
        /// </summary>
        [EnumMember]
        Loading,
        [EnumMember]
        Loaded,
        [EnumMember]
        Started,
        /// <summary>
        /// Terminating (12) is the target of every failure and stop alias below. A state-change
        /// handler therefore sees one value whatever alias name was set.
        /// </summary>
        [EnumMember]
        Terminating,
        /// <summary>
        /// Terminate (13) is the last value. Adding a member after it does not move any alias.
        /// </summary>
        [EnumMember]
        Terminate,
        /// <summary>The gateway core's 'not yet anything' joined with Undefined.</summary>
        Unknown = Undefined,
        /// <summary>ServicesHandler.Initialize starts creating the services (logger first).</summary>
        LoggerCreationStarted = CreateServices,
        /// <summary>ServicesHandler.Initialize created all services.</summary>
        ServicesCreated = ServicesReady,
        /// <summary>GatewayCore sets Initializing once the services exist; InitializeConfiguration requires this state.</summary>
        ServicesInitialized = Initializing,
        /// <summary>InitializeConfiguration initializes the services' configuration.</summary>
        ConfigurationLoadStarted = InitConfiguration,
        /// <summary>GatewayCore sets Initialized after the configuration; StartPdc requires this state.</summary>
        ConfigurationLoaded = Initialized,
        /// <summary>StartPdc deploys the configuration.</summary>
        DeploymentStructureCreationStarted = DeployConfiguration,
        /// <summary>StartPdc creates the deployment queues.</summary>
        SupplierQueueCreationStarted = InitQueues,
        /// <summary>StartPdc creates the router tickets.</summary>
        TicketsCreationStarted = InitRouting,
        /// <summary>StartPdc loads the adapters and components.</summary>
        ConfiguredAdaptersDeploymentStarted = Loading,
        /// <summary>Adapters and components are loaded; LOADED, READY and GO are broadcast in this state.</summary>
        StartOfGatewayInitiated = Loaded,
        /// <summary>The control unit's name for the loaded deployment.</summary>
        Deployed = Loaded,
        /// <summary>A client adapter's suspend request returns the gateway to the loaded (ready) state.</summary>
        Ready = Loaded,
        /// <summary>A data-source adapter's suspend request returns the gateway to the loaded state.</summary>
        Suspended = Loaded,
        /// <summary>Started without a deployment configuration.</summary>
        Idle = Started,
        /// <summary>The gateway runs (the report service then posts its pending notifications).</summary>
        Running = Started,
        /// <summary>A client adapter's resume request: the gateway runs.</summary>
        Go = Started,
        /// <summary>The stop transition has started.</summary>
        GatewayStopTransitionStarted = Terminating,
        /// <summary>The control unit's name for the stop transition.</summary>
        ShuttingDown = Terminating,
        /// <summary>An adapter failed: the stop transition starts.</summary>
        Failing = Terminating,
        /// <summary>The component manager's name for a terminating gateway.</summary>
        Quit = Terminating,
        /// <summary>The gateway stops now (every state may start the stop transition, only the later ones may stop at once).</summary>
        TerminationPendingTransitionToStopped = Terminate,
        /// <summary>The control unit's name for the stop.</summary>
        ShutDown = Terminate,
        /// <summary>GatewayCore.Stop and Shutdown, and a failed start: the stop transition starts.</summary>
        UnexpectedError = Terminating,
        /// <summary>A fatal error: the stop transition starts.</summary>
        FatalErrorOccurred = Terminating,
        /// <summary>A lasting queue overload: the stop transition starts.</summary>
        ErrorTerminate = Terminating,
        /// <summary>A component failed: the stop transition starts.</summary>
        Failed = Terminating,
        /// <summary>A data-source adapter's terminate request: the stop transition starts.</summary>
        HALT = Terminating,
        /// <summary>A component's configuration failed: the stop transition starts.</summary>
        ConfigurationFailure = Terminating,
        /// <summary>A component failed: the stop transition starts.</summary>
        ComponentFailure = Terminating,
        /// <summary>An admin adapter's fetch queues failed: the stop transition starts.</summary>
        FetchSequenceFailure = Terminating,
        /// <summary>An admin adapter's deposit queues failed: the stop transition starts.</summary>
        DepositSequenceFailure = Terminating
    }
}
