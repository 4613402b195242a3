using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Gateway
{
    [DataContract]
    public enum GatewayState
    {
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
        [EnumMember]
        Loading,
        [EnumMember]
        Loaded,
        [EnumMember]
        Started,
        [EnumMember]
        Terminating,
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
        /// <summary>The gateway stops now.</summary>
        TerminationPendingTransitionToStopped = Terminate,
        /// <summary>The control unit's name for the stop.</summary>
        ShutDown = Terminate,
        /// <summary>GatewayCore.Stop and Shutdown stop the gateway now.</summary>
        UnexpectedError = Terminate,
        /// <summary>A fatal error stops the gateway now.</summary>
        FatalErrorOccurred = Terminate,
        /// <summary>A queue overload stops the gateway now.</summary>
        ErrorTerminate = Terminate,
        /// <summary>A component failed: the gateway stops now.</summary>
        Failed = Terminate,
        /// <summary>A data-source adapter's terminate request.</summary>
        HALT = Terminate,
        /// <summary>A component's configuration failed.</summary>
        ConfigurationFailure = Terminate,
        /// <summary>A component failed.</summary>
        ComponentFailure = Terminate,
        /// <summary>An admin adapter's fetch queues failed.</summary>
        FetchSequenceFailure = Terminate,
        /// <summary>An admin adapter's deposit queues failed.</summary>
        DepositSequenceFailure = Terminate
    }
}
