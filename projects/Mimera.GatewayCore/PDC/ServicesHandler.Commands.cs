/*
 * Handles an external stop request and looks up registered services. A stop request is logged and
 * refused while the gateway is already stopping or terminating. Otherwise it is recorded in
 * TerminationInfo, and the State setter is asked to move to GatewayStopTransitionStarted, where
 * the state machine takes over.
 */
#region ********************** Using... ********************
using System;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCore.PDC.Persistent;
using Mimera.GatewayCore.PDC.Queue;
using Mimera.GatewayCore.PDC.Reports;
using Mimera.GatewayCore.PDC.Router;
using Microsoft.Extensions.Logging;
using static System.FormattableString;
#endregion

namespace Mimera.GatewayCore.PDC
{
  public partial class ServicesHandler : IServicesHandler, IDisposable
  {
    #region *************** IServicesHandler interface public methods ***************

    public bool StopRequest(string source, string message)
    {
      try
      {        
        // An empty or null source is logged as "Unspecified". The exact, case-sensitive name
        // ComponentManagerService marks the caller as a component, and any other value marks it as
        // an adapter.
        string formattedSource = string.IsNullOrEmpty(source) ? "Unspecified" : source;
        string typeOf = string.Equals(formattedSource, "ComponentManagerService", StringComparison.InvariantCulture) ? "a component" : "an adapter";
        mCoreLog?.LogInformation(Invariant($"Received {nameof(StopRequest)} from {typeOf} [@{formattedSource}]."));
        GatewayState currentState = State;
        // Returns false without touching TerminationInfo when a stop is already under way, so
        // repeated requests add no duplicate entries.
        if (currentState == GatewayState.GatewayStopTransitionStarted || currentState == GatewayState.TerminationPendingTransitionToStopped)
        {
          mCoreLog?.LogWarning(Invariant($"{nameof(StopRequest)}(): Gateway already in state \"{currentState}\"."));
          return false;
        }

        TerminationInfo.Add(Invariant($"Received {nameof(StopRequest)} from {typeOf}: {message}."));
        // SelectedReason's integer value picks the reason from the list for the new state (see
        // GetGatewayReason). True is returned once the assignment has run, but the validator
        // inside the State setter decides whether the state actually changes.
        SelectedReason = GatewayReasonSelection.GoBroadcastTimeout;
        State = GatewayState.GatewayStopTransitionStarted;
        return true;
      }
      catch (Exception e)
      {
        // Any failure, including one thrown from inside the State setter, is wrapped in a
        // GatewayServiceException at critical level.
        throw new GatewayServiceException(Invariant($"{nameof(Exception)} occurred in method {nameof(StopRequest)}."), mRunLog, LogLevel.Critical, e);
      }
    }
    #endregion

    #region *************** IServiceHandler interface public methods ***************

    /// <summary>
    /// Services are stored under the interface type given to CreateService, so TServiceType must be
    /// that interface, for example IQueueService. Asking for the concrete class, or for a type
    /// never created, returns null rather than throwing.
    /// </summary>
    public TServiceType GetService<TServiceType>() where TServiceType : class, IService
    {
      if (IsDisposed)
      {
        throw new ObjectDisposedException($"{nameof(ServicesHandler)}.{nameof(GetService)}()");
      }

      try
      {
        IService service;
        if (mServices.TryGetValue(typeof(TServiceType), out service))
        {
          return (TServiceType)service;
        }

        return null;
      }
      catch (Exception e)
      {
        throw new GatewayFatalErrorException(Invariant($"{nameof(ServicesHandler)}: Failed to get service of type {typeof(TServiceType)}."),
          mRunLog, LogLevel.Critical, e);
      }
    }

    #endregion
  }
}
