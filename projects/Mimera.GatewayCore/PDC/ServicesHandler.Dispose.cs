/*
 * Tears down the handler and signals the host process to stop. Dispose stops the state-change
 * timer and disposes every registered service once, guarded by DisposeLock. InitiateStopOfGateway
 * releases the named system semaphore whose name Initialize stored; the state machine calls it on
 * entering TerminationPendingTransitionToStopped.
 */
#region ********************** Using... ********************
using System;
using System.Threading;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCore.PDC.Reports;
using Microsoft.Extensions.Logging;
using static System.FormattableString;
#endregion
namespace Mimera.GatewayCore.PDC
{
  public partial class ServicesHandler : IServicesHandler, IDisposable
  {
    #region ******************** Data members ********************    
    bool mDisposed;
    #endregion

    #region ******************** Protected properties ********************

    protected object DisposeLock { get; } = new object();

    #endregion

    #region ******************** Dispose methods ********************
    protected bool IsDisposed
    {
      get
      {
        // Dispose(bool) reads this property while already holding DisposeLock, which works because
        // Monitor locks are reentrant on the same thread.
        lock (DisposeLock)
        {
          return mDisposed;
        }
      }
    }


    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    ~ServicesHandler()
    {
      Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
      mCoreLog.LogTrace(Invariant($"Disposing ServiceHandler"));

      lock (DisposeLock)
      {
        if (IsDisposed == false)
        {
          // Only an explicit Dispose releases the timer and the services; the finalizer path only
          // marks the object disposed.
          if (disposing)
          {
            mCoreLog.LogTrace(Invariant($"Disposing ServiceHandler, disposing is true"));
            DisposeStateChangeTimer();
            foreach (var service in mServices.Values)
            {
              service.Dispose();
            }
          }

          // Once set, later Dispose calls do nothing, and GetService, Initialize,
          // InitializeConfiguration, StartPdc and the State setter throw ObjectDisposedException.
          mDisposed = true;
        }
      }
    }

    
    public void InitiateStopOfGateway()
    {
      if (string.IsNullOrWhiteSpace(GatewayStopSemaphoreName))
      {
        mRunLog.LogError(Invariant($"Unable to initiate stop of the Gateway. Semaphore name unknown."));
        throw new ArgumentNullException(Invariant($"GatewayStopSemaphoreName"));
      }

      // Initiate stop of Gateway.
      Semaphore gatewayStopSemaphore = null;
      try
      {
        // OpenExisting throws if no semaphore of that name exists, and Release adds one count. The
        // handle is disposed in finally whether or not either call failed, and errors are logged
        // and rethrown to the caller.
        gatewayStopSemaphore = System.Threading.Semaphore.OpenExisting(GatewayStopSemaphoreName);
        gatewayStopSemaphore.Release();
      }
      catch (Exception e)
      {
        mRunLog.LogError(e, Invariant($"Unable to initiate stop of the Gateway"));
        throw;
      }
      finally
      {
        gatewayStopSemaphore?.Dispose();
      }
    }
    #endregion    
  }
}
