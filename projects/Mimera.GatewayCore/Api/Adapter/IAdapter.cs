using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Adapter
{
    /*!
     \brief Adapter State
    */
    [DataContract]
    public enum AdapterState
    {
        /// <summary>
        /// Undefined is 0, the default of the enum. An adapter that never sets its state therefore
        /// reads Undefined, and equally NONE and ServiceCreated.
        /// </summary>
        [EnumMember] Undefined,
        [EnumMember] Init, //adapter initialisiert
        [EnumMember] Loaded, //dependencies geladen
        [EnumMember] Ready, //alle dependencies geladen,
        [EnumMember] Activated, //gateway verfügbar
        [EnumMember] Deactivating,
        [EnumMember] Deactivated,
        /// <summary>
        /// The failure states come after the normal run sequence in number (FatalError 7, Error 8,
        /// Warning 9). A range test such as State &gt;= Activated therefore matches them too.
        /// </summary>
        [EnumMember] FatalError,
        [EnumMember] Error,
        [EnumMember] Warning,
        [EnumMember] Aborted,
        [EnumMember] Undeployable,
        [EnumMember] CleanedUp,
        /// <summary>
        /// Reclaimed (13) is the last member with its own value. The aliases below carry no
        /// EnumMember, so they are not part of the data contract, and an aliased value is
        /// serialized under the marked name (Started goes out as Activated). ToString on an aliased
        /// value may give any name that shares its number, so compare states by value, never by
        /// name.
        /// </summary>
        [EnumMember] Reclaimed,

        /// <summary>DataLinkAdapter's created state.</summary>
        NONE = Undefined,

        /// <summary>CADashboard's created state.</summary>
        ServiceCreated = Undefined,

        /// <summary>DataLinkAdapter initialized its services.</summary>
        INITIALIZING = Init,

        /// <summary>CADashboard initialized its services.</summary>
        ServiceInitialized = Init,

        /// <summary>DataLinkAdapter loaded its dependencies.</summary>
        SERVICES_CONNECTED = Loaded,

        /// <summary>CADashboard loaded its dependencies.</summary>
        ServicesLoaded = Loaded,

        /// <summary>DataLinkAdapter is ready.</summary>
        READY = Ready,

        /// <summary>CADashboard is ready.</summary>
        ServiceReady = Ready,

        /// <summary>AdapterManager: the adapter runs (deployment item Active).</summary>
        Started = Activated,

        /// <summary>DataLinkAdapter runs.</summary>
        RUNNING = Activated,

        /// <summary>CADashboard runs.</summary>
        Active = Activated,

        /// <summary>AdapterManager: the adapter stopped (deployment item Inactive).</summary>
        Stopped = Deactivated,

        /// <summary>AdapterManager: the adapter failed; the gateway stops.</summary>
        Failed = FatalError,

        /// <summary>DataLinkAdapter failed.</summary>
        FATAL_ERROR_OCCURED = FatalError,

        /// <summary>DataLinkAdapter failed to initialize.</summary>
        INITIALIZING_FAILED = Error,

        /// <summary>CADashboard failed to initialize.</summary>
        ServiceInitializeFailed = Error
    } ;

    /*!
     \details    All Adapters must implement the IAdapter interface. Adapters are classes that can optionally
      consumes other classes using the Fx (Factory) methods. Adapters do not use end points and do not communicate
      using WCF (Windows Communication Foundation). The factory loads adapter dll that expose IAdapter Interface.
      In this way multiple components can be added to the Gateway.
    */

    public interface IAdapter : IDisposable
    {
        /*!
            brief Name        gets name of the adapter. Must be uniquely defined in the configuration file
        */
        string Name { get; }

        /*!
         \brief FactoryName    gets the name of factory instnance this adapter was created by.
        */
        string FactoryName { get; }

        /*!
         \brief ContractName    gets the name of WCG contract of this adapter.
        */
        string ContractName { get; }

        /*!
        \brief GetInformation is used to get more information about the adapter i.e. its current state in human
            readable form
         */
        string GetInformation { get; }

        /*!
            brief State        get current state of the adapter
        */
        AdapterState State { get; }

        /*!
            brief StateChanged event adapter can raise to inform the Gateway about changed AdapterState
        */
        event EventHandler<AdapterStateChangedEventArgs> StateChanged;

        /*! \brief ErrorInfo provides information about an error that accrued during execution.
            A possible reason could be that loading of Adapter failed and accordingly the AdapterState is Error
        */
        string ErrorInfo { get; }

        /*! \brief GetConfiguration provides all configuration of the adapter.
        */
        ConfigItem GetConfiguration();

        /// <summary>
        /// The item holds the adapter's attributes as ConfigItemKeyValue pairs; the result tells
        /// whether the configuration was taken.
        /// </summary>
        bool SetConfiguration(ConfigItem item);

        /*! \brief Initialize is used to  init a newly created Adapter instance.

            with execution of this method the Adapter must load its config.

            On return the AdapterState must be AdapterState::LOADED to indicate that
            also other initialisation in Adapter was done. When called also the
            adapter should use the factory to access and publish other API's
            publish its own API. In some cases the Adapter do not call the
            factory API until LoadDependency() has been called. For instance
            Adapters that uses external resources such as Db, or other
            Gateway services should check if these resources are ready.
         */

        bool Initialize(Mimera.GatewayCore.GatewayCoreAbstractApi.IGatewayCoreApiFactory parentFactory);


        /*! \brief LoadDependencies is called by Gateway after all APIs are available.

            Adapters can be registered by the Gateway to be called whhen all other gateway adapters have completed
            Initialization. Usually this method is called by the Gateway when its startup is almost completed.
         */


        bool LoadDependencies();

        /// <summary>
        /// These three match the EventHandler signature, so they can be attached directly as
        /// handlers of the gateway's events.
        /// </summary>
        void GatewayServicesLoaded(object sender, EventArgs e);
        void GatewayReady(object sender, EventArgs e);
        void GatewayStart(object sender, EventArgs e);
        /// <summary>
        /// These are the APIs the adapter publishes through the factory, which the Initialize notes
        /// say happens when Initialize runs.
        /// </summary>
        IList<Mimera.GatewayCore.GatewayCoreAbstractApi.IGatewayCoreGeneralApi> GetPublishedApi();
        IList<string> GetCapabilities();
    }
}
