/*
 * Owns the gateway's services and walks them through startup. The constructor keeps the caller's
 * termination list and builds the state validator. Initialize creates one instance of each service
 * keyed by its interface, and InitializeConfiguration initializes the core services and checks
 * deployment names. StartPdc deploys queues and tickets, initializes the adapter services, and
 * either starts the broadcasts or settles in Idle. Each step checks the current state first, and
 * every state assignment is judged by the validator through IsGrantedTransition.
 */
#region ********************** Using... ********************
using System;
using System.Collections.Generic;
using System.Linq;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.PDC.Admin;
using Mimera.GatewayCore.PDC.Client;
using Mimera.GatewayCore.PDC.Component;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.DataSource;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCore.PDC.Logger;
using Mimera.GatewayCore.PDC.Persistent;
using Mimera.GatewayCore.PDC.Queue;
using Mimera.GatewayCore.PDC.Reports;
using Mimera.GatewayCore.PDC.Router;
using GC = Mimera.GatewayCore.GatewayLogger;
using Microsoft.Extensions.Logging;
#endregion

namespace Mimera.GatewayCore.PDC
{
  public partial class ServicesHandler : IServicesHandler, IDisposable
  {
    #region ***************** Private/Protected data members *******************
    /// <summary>
    /// Static, so all instances share the same core and run loggers, and they are available to
    /// Dispose and the finalizer.
    /// </summary>
    private static readonly ILogger mCoreLog = GC.Logger.CreateCoreLogger(typeof(ServicesHandler));
    private static readonly ILogger mRunLog = GC.Logger.CreateRunLogger(typeof(ServicesHandler));
    /// <summary>
    /// Keyed by service interface type. Filled only by CreateService and read by GetService and
    /// Dispose.
    /// </summary>
    private readonly Dictionary<Type, IService> mServices = new Dictionary<Type, IService>();

    /// <summary>
    /// Name of the named system semaphore that InitiateStopOfGateway releases; set by Initialize.
    /// </summary>
    private string GatewayStopSemaphoreName { get; set; }

    private IStateValidator GatewayStateValidator { get; set; }

    /// <summary>
    /// Lists, for each state, the reasons GetGatewayReason can pick from, in the order that
    /// SelectedReason's integer value indexes. Most states offer one reason;
    /// StartOfGatewayInitiated and the two stop states offer four each.
    /// </summary>
    private readonly Dictionary<GatewayState, IList<GatewayReason>> mGatewayReasons =
      new Dictionary<GatewayState, IList<GatewayReason>>
      {
        { GatewayState.Undefined, new List<GatewayReason> {GatewayReason.StateTransition} },
        { GatewayState.LoggerCreationStarted, new List<GatewayReason> {GatewayReason.ServiceInitialization} },
        { GatewayState.ServicesCreated, new List<GatewayReason> {GatewayReason.ServiceInitialization} },
        { GatewayState.ServicesInitialized, new List<GatewayReason> {GatewayReason.ServiceInitialization} },
        { GatewayState.ConfigurationLoadStarted, new List<GatewayReason> {GatewayReason.ServiceInitialization} },
        { GatewayState.ConfigurationLoaded, new List<GatewayReason> {GatewayReason.ServiceInitialization} },
        { GatewayState.DeploymentStructureCreationStarted, new List<GatewayReason> {GatewayReason.ServiceInitialization} },
        { GatewayState.SupplierQueueCreationStarted, new List<GatewayReason> {GatewayReason.ServiceInitialization} },
        { GatewayState.TicketsCreationStarted, new List<GatewayReason> {GatewayReason.ServiceInitialization} },
        { GatewayState.ConfiguredAdaptersDeploymentStarted, new List<GatewayReason> {GatewayReason.AdapterDeployment} },
        {
          GatewayState.StartOfGatewayInitiated,
          new List<GatewayReason>
          {
            GatewayReason.StartOfGateway,
            GatewayReason.BroadcastSuccessTimeout,
            GatewayReason.ReadyBroadcastTimeout,
            GatewayReason.GoBroadcastTimeout
          }
        },
        { GatewayState.Idle, new List<GatewayReason> {GatewayReason.NoGatewayConfiguration} },
        {
          GatewayState.GatewayStopTransitionStarted,
          new List<GatewayReason>
          {
            GatewayReason.ExceptionCaught,
            GatewayReason.BroadcastFailedTimeout,
            GatewayReason.BroadcastCanceledTimeout,
            GatewayReason.RequestStopOfGateway
          }
        },
        {
          GatewayState.TerminationPendingTransitionToStopped,
          new List<GatewayReason>
          {
            GatewayReason.ExceptionCaught,
            GatewayReason.BroadcastFailedTimeout,
            GatewayReason.BroadcastCanceledTimeout,
            GatewayReason.RequestStopOfGateway
          }
        }
      };

    #endregion

    #region ************************ Constructors ************************

    /// <summary>
    /// The list is kept by reference, so entries added during startup and shutdown are visible to
    /// the code that passed it in. The validator is built here because every State assignment needs
    /// it.
    /// </summary>
    public ServicesHandler(IList<string> terminationInfo)
    {
      TerminationInfo = terminationInfo;
      CreateValidator();
    }

    #endregion

    #region ***************** Public properties ********************
    public IList<string> TerminationInfo { get; }
    #endregion

    #region *************** IServiceHandler interface public methods ***************

    public void Initialize(string gatewayStopSemaphoreName)
    {
      if (IsDisposed)
      {
        throw new ObjectDisposedException($"{nameof(ServicesHandler)}.{nameof(Initialize)}()");
      }

      try
      {
        AttachUnhandledExceptionHandler();
        SelectedReason = GatewayReasonSelection.StateTransition;
        // LoggerCreationStarted is requested before any service exists. ServicesCreated is
        // requested only after all ten constructors succeed.
        State = GatewayState.LoggerCreationStarted;

        GatewayStopSemaphoreName = gatewayStopSemaphoreName;
        // Services are created in this order. A second Initialize call fails at the first Add
        // because the interface key already exists, and that error is wrapped like any other
        // failure.
        CreateService<LoggerService, ILoggerService>();
        CreateService<ConfigurationManagerService, IConfigurationManagerService>();
        CreateService<ReportService, IReportService>();
        CreateService<PersistentStorageService, IPersistentStorageService>();
        CreateService<RouterService, IRouterService>();
        CreateService<QueueService, IQueueService>();
        CreateService<ComponentManagerService, IComponentManagerService>();
        CreateService<DataSourceAdapterService, IDataSourceAdapterService>();
        CreateService<ClientAdapterService, IClientAdapterService>();
        CreateService<AdminAdapterService, IAdminAdapterService>();
        State = GatewayState.ServicesCreated;
      }
      catch (Exception e)
      {
        throw new GatewayFatalErrorException($"{nameof(ServicesHandler)}: An exception was thrown in method {nameof(Initialize)}().", mRunLog, LogLevel.Critical,
          e);
      }
    }

    
    public void InitializeConfiguration()
    {
      if (IsDisposed)
      {
        throw new ObjectDisposedException($"{nameof(ServicesHandler)}.{nameof(InitializeConfiguration)}()");
      }

      // Requires ServicesInitialized. Initialize leaves the handler in ServicesCreated, so that
      // state has to be reached in between.
      if (State != GatewayState.ServicesInitialized)
      {
        throw new GatewayFatalErrorException(
          $"{nameof(ServicesHandler)}: Gateway services must exist before calling method {nameof(InitializeConfiguration)}().", mRunLog, LogLevel.Critical);
      }

      try
      {
        // Only the six core services are initialized here, in the listed order; the four component
        // and adapter services are initialized in StartPdc.
        State = GatewayState.ConfigurationLoadStarted;
        GetService<ILoggerService>().Initialize(this);
        GetService<IConfigurationManagerService>().Initialize(this);
        GetService<IReportService>().Initialize(this);
        GetService<IPersistentStorageService>().Initialize(this);
        GetService<IRouterService>().Initialize(this);
        GetService<IQueueService>().Initialize(this);
        // Runs after the configuration service is initialized, because it reads that service's
        // deployment items.
        DetectDuplicateItems();
      }
      catch (Exception e)
      {
        throw new GatewayFatalErrorException($"{nameof(ServicesHandler)}: An exception was thrown in method {nameof(InitializeConfiguration)}().", mRunLog,
          LogLevel.Critical, e);
      }
    }

    public void StartPdc()
    {
      if (IsDisposed)
      {
        throw new ObjectDisposedException($"{nameof(ServicesHandler)}.{nameof(StartPdc)}()");
      }

      // Requires ConfigurationLoaded. InitializeConfiguration ends in ConfigurationLoadStarted, so
      // that state has to be reached in between.
      if (State != GatewayState.ConfigurationLoaded)
      {
        throw new GatewayFatalErrorException(
          $"{nameof(ServicesHandler)}: Gateway services must exist before calling method {nameof(StartPdc)}().", mRunLog, LogLevel.Critical);
      }

      try
      {
        // With a gateway configuration the path is DeploymentStructureCreationStarted, then
        // SupplierQueueCreationStarted (only when supplier queues exist), then
        // TicketsCreationStarted (only if queue routing is required), then
        // ConfiguredAdaptersDeploymentStarted. If the deployment structure cannot be built, a stop
        // is requested, but the services below are still initialized.
        if (GetService<IConfigurationManagerService>().HasConfiguration(ConfigurationType.Gateway))
        {                    
          State = GatewayState.DeploymentStructureCreationStarted;
          if (GetService<IConfigurationManagerService>().GetDeploymentStructure())
          {
            if (GetService<IConfigurationManagerService>().GatewayDeploymentUtility.GetSupplierQueues().Count > 0)
            {
              State = GatewayState.SupplierQueueCreationStarted;
              GetService<IQueueService>().CreateDeploymentQueues();
              if (GetService<IQueueService>().IsQueueRoutingRequired())
              {
                State = GatewayState.TicketsCreationStarted;
                GetService<IRouterService>().CreateRouterTickets();
              }
            }
            State = GatewayState.ConfiguredAdaptersDeploymentStarted;
          }
          else
          {
            State = GatewayState.GatewayStopTransitionStarted;
          }
        }

        // Runs on every path, with or without a gateway configuration.
        GetService<IComponentManagerService>().Initialize(this);
        GetService<IDataSourceAdapterService>().Initialize(this);
        GetService<IClientAdapterService>().Initialize(this);
        GetService<IAdminAdapterService>().Initialize(this);
        mCoreLog.LogDebug($"{nameof(StartPdc)} - Gateway started.");
        // There are three outcomes. Configuration plus a true
        // DeploymentSuccess(DeployItemState.Running) starts the LOADED broadcast. No configuration
        // settles in Idle. Configuration with a false result falls through to the exception after
        // the try.
        if (GetService<IConfigurationManagerService>().HasConfiguration(ConfigurationType.Gateway))
        {          
          if (GetService<IConfigurationManagerService>().GatewayDeploymentUtility.DeploymentSuccess(DeployItemState.Running))
          {
            mCoreLog.LogDebug($"{nameof(StartPdc)} - configured adapters/components successfully loaded.");            
            State = GatewayState.StartOfGatewayInitiated;
            OnServicesLoaded();
            return;
          }
        }
        else
        {
          State = GatewayState.Idle;
          return;
        }        
      }
      catch (Exception e)
      {
        // Failures inside the try, including those from OnServicesLoaded, are wrapped with their
        // message. The plain exception below sits outside the try, so it is not wrapped twice.
        throw new GatewayFatalErrorException(
          $"{nameof(ServicesHandler)}: Failed to initialize services and deploy adapters and components. Cause: {e.Message}", mCoreLog, LogLevel.Critical,
          e);
      }

      throw new GatewayFatalErrorException($"{nameof(ServicesHandler)}: Failed to initialize services and deploy adapters and components.", mCoreLog, LogLevel.Critical);      
    }

    private void DetectDuplicateItems()
    {
      var configManager = GetService<IConfigurationManagerService>();
      var deployStructure = configManager.GatewayDeploymentUtility;
      if (deployStructure?.DeploymentItems != null)
      {
        foreach (var configuredDeployItem in deployStructure.DeploymentItems)
        {
          // Counts each name across the whole collection, so the first item whose name appears
          // more than once throws. For example, names A, B, A give a count of 2 for the first A.
          // An empty or null collection passes.
          if (deployStructure.DeploymentItems.Count(x => x.Name == configuredDeployItem.Name) != 1)
          {
            throw
              new GatewayConfigurationException($"{nameof(DetectDuplicateItems)} - Duplicate deploy item name: {configuredDeployItem.Name}.",
                mCoreLog, LogLevel.Critical);
          }
        }
      }
    }

    #endregion

    #region **************** Private methods ***************
    void CreateValidator()
    {
      try
      {
        // The validator receives this handler while the constructor is still running, and any
        // failure aborts construction.
        GatewayStateValidator = new StateValidator(mCoreLog, mRunLog, this);
        GatewayStateValidator.Initialize();
      }
      catch (Exception e)
      {
        mRunLog.LogCritical(e, $"{nameof(CreateValidator)} - Failed to create GatewayStateValidator.");
        throw;
      }
    }

    private bool IsGrantedTransition(GatewayState requestedState)
    {
      try
      {
        // Without a validator no transition can be judged, so every State assignment fails with a
        // fatal error.
        if (GatewayStateValidator == null)
        {
          var message =
            $"{nameof(IsGrantedTransition)} - Failed to validate transition from state {State} to state {requestedState}. Cause: No validator available.";
          mRunLog.LogCritical(message);
          throw new GatewayFatalErrorException(message);
        }

        var isGrantedTransition = true;

        // RequestUnsafe is still granted for the two stop states, so stopping is not blocked by
        // it. Rejected and NoChange are refused with a warning, Granted passes, and any other
        // result keeps the default of true.
        switch (GatewayStateValidator.IsGrantedTransition(requestedState))
        {
          case StateValidatorResult.RequestUnsafe:
            isGrantedTransition = requestedState.Equals(GatewayState.GatewayStopTransitionStarted) ||
                                  requestedState.Equals(GatewayState.TerminationPendingTransitionToStopped);
            break;

          case StateValidatorResult.RequestRejected:
            isGrantedTransition = false;
            mRunLog.LogWarning(
              $"{nameof(IsGrantedTransition)} - Transition request from state \"{mState}\" to state \"{requestedState}\". Validation = {StateValidatorResult.RequestRejected}.");
            break;

          case StateValidatorResult.RequestNoChange:
            isGrantedTransition = false;
            mRunLog.LogWarning(
              $"{nameof(IsGrantedTransition)} - Transition request from state \"{mState}\" to state \"{requestedState}\".Validation = {StateValidatorResult.RequestNoChange}.");
            break;

          case StateValidatorResult.RequestGranted:
            break;
        }

        return isGrantedTransition;
      }
      catch (Exception e)
      {
        mRunLog.LogCritical(e, $"{nameof(IsGrantedTransition)} - Failed to validate transition from state {State} to state {requestedState}.");
        throw;
      }
    }

    private void CreateService<TServicetype, TServiceInterface>()
      where TServicetype : class, TServiceInterface, IService, new()
      where TServiceInterface : class, IService
    {
      try
      {
        mCoreLog.LogDebug($"Create {typeof(TServicetype).Name}.");
        TServicetype service = new TServicetype();
        // Registers under the interface type, not the concrete one. The constraints ensure the
        // concrete class implements that interface and has a parameterless constructor, and Add
        // throws on a second registration of the same interface.
        mServices.Add(typeof(TServiceInterface), service);
        mCoreLog.LogDebug($"{typeof(TServicetype).Name} created succesfully.");
      }
      catch (Exception e)
      {
        mRunLog.LogCritical(e, $"Failed to create {typeof(TServicetype).Name}.");
        throw;
      }
    }

    #endregion
  }
}
