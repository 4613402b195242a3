/*
 * Drives the gateway's lifecycle states and its startup broadcasts. Every state change goes
 * through the State setter, which asks the validator and then runs OnGatewayStateChanged. That
 * method records the state, cancels any pending timeout, arms the next one and notifies
 * GatewayStateChanged subscribers on pool threads; on entering
 * TerminationPendingTransitionToStopped it reports and releases the stop semaphore. LOADED, READY
 * and GO are broadcast in that order, each handler on its own task. Each broadcast can arm a
 * one-shot timer that forces a stop unless the next broadcast or another state change disposes it
 * first.
 */
#region ********************** Using... ********************
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.PDC.Configuration;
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
    private GatewayState mState;
    /// <summary>
    /// mReadySent and mGoSent are set on the first OnReady or OnGo call, before any check. Each
    /// event is therefore attempted at most once per instance, even when that attempt found no
    /// subscribers or the wrong state.
    /// </summary>
    private bool mReadySent;
    private bool mGoSent;
    /// <summary>
    /// Set on the first entry into TerminationPendingTransitionToStopped. From then on
    /// OnGatewayStateChanged arms no timers and raises no GatewayStateChanged events.
    /// </summary>
    private bool mIsTerminating;

    /// <summary>
    /// Holds at most one pending one-shot timer. Creating a new one disposes the previous one, and
    /// every granted state change disposes it.
    /// </summary>
    private Timer StateChangeTimer { get; set; }
    #endregion

    #region ******************** Protected properties ********************

    /// <summary>
    /// Serializes the State setter, including the whole OnGatewayStateChanged run, against timer
    /// callbacks and task continuations that also assign State.
    /// </summary>
    protected object StateChangedLock { get; } = new object();

    #endregion

    #region ******************** Event Keeper *****************
    #region ******************** GatewayServicesLoaded ********************
    public event EventHandler<EventArgs> GatewayServicesLoaded;

    protected void OnServicesLoaded()
    {
      // With no subscribers nothing is broadcast and no timeout timer is armed.
      if (GatewayServicesLoaded == null)
      {
        mCoreLog.LogWarning($"{nameof(OnServicesLoaded)} - no subscribers of LOADED-event.");
        return;
      }

      // Broadcasting is allowed only in StartOfGatewayInitiated. In any other state the reason is
      // recorded and a stop is requested instead.
      if (State != GatewayState.StartOfGatewayInitiated)
      {
        var message = $"{nameof(OnServicesLoaded)} - LOADED-event not broadcasted due to state \"{State}\".";
        mCoreLog.LogCritical(message);
        TerminationInfo.Add(message);
        State = GatewayState.GatewayStopTransitionStarted;
        return;
      }

      try
      {
        var invocationList = GatewayServicesLoaded.GetInvocationList();
        if (invocationList.Length > 0)
        {
          var message = Invariant($" - Broadcasting LOADED-event to adapters and components [{invocationList.Count()} subscribers].");
          mCoreLog.LogInformation($"{nameof(OnServicesLoaded)} {message}");
          // the timer runs before the broadcast: a quick reply must find it and stop it
          if (GetService<IConfigurationManagerService>().StateTransitionTimeouts.ContainsKey(StateTransitionTimeoutType.BroadcastSuccessTimeout))
          {            
            // SelectedReason holds a timeout reason only while the timer is created, where
            // CreateStateChangeTimer logs it through GetGatewayReason. It is back to
            // StateTransition before any handler runs, and the catch in CreateStateChangeTimer
            // also resets it if creation fails.
            SelectedReason = GatewayReasonSelection.BroadcastTimeout;
            // When it fires, the timer moves the gateway to GatewayStopTransitionStarted unless it
            // is already there. OnReady, OnGo or any granted state change disposes it first.
            CreateStateChangeTimer(GatewayState.GatewayStopTransitionStarted,
              GetService<IConfigurationManagerService>().StateTransitionTimeouts[StateTransitionTimeoutType.BroadcastSuccessTimeout],
              StateChangeTimerCallback);
            SelectedReason = GatewayReasonSelection.StateTransition;
          }

          // Handlers run concurrently on pool threads and this method returns without waiting. An
          // exception in one handler reaches neither the other handlers nor the caller.
          foreach (var invocationItem in invocationList)
          {
            var invocation = (EventHandler<EventArgs>)invocationItem;
            
            var servicesLoadedTask = Task.Run(() => invocation.Invoke(this, EventArgs.Empty));            
            // Each of the three continuations fires for exactly one outcome, and the other two end
            // as cancelled. A cancelled or faulted handler is treated as fatal and drives the
            // gateway to TerminationPendingTransitionToStopped.
            servicesLoadedTask.ContinueWith((i) =>
            {
              var message = Invariant($" - LOADED-event cancelled [task id# {servicesLoadedTask.Id}].");
              mCoreLog.LogCritical($"{nameof(OnServicesLoaded)} {message}");            
              RaiseFatalError($"{nameof(OnServicesLoaded)} - {message}");
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnCanceled, TaskScheduler.Default);
            
            servicesLoadedTask.ContinueWith((i) =>
            {
              var message = Invariant($" - LOADED-event failed [task id# {servicesLoadedTask.Id}].");
              mCoreLog.LogCritical($"{nameof(OnServicesLoaded)} {message}");
              RaiseFatalError($"{nameof(OnServicesLoaded)} - {message}");
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

            servicesLoadedTask.ContinueWith((i) =>
            {
              var message = Invariant($" - LOADED-event completed [task id# {servicesLoadedTask.Id}].");
              mCoreLog.LogDebug($"{nameof(OnServicesLoaded)}" + message);
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);

          }
        }
      }
      catch (Exception e)
      {
        // Only failures before or while scheduling the tasks reach this catch, for example a null
        // configuration service; handler exceptions surface in the continuations instead.
        mRunLog.LogCritical(e, $"{nameof(ServicesHandler)}: Failed to broadcast \"GatewayServicesLoaded\" event.");
        throw;
      }
    }
    #endregion

    #region ******************** Ready ********************
    public event EventHandler<EventArgs> Ready;

    public void OnReady()
    {
      if (mReadySent)
      {
        return;
      }

      mReadySent = true;

      if (Ready == null)
      {
        mCoreLog.LogWarning($"{nameof(OnReady)} - no subscribers of READY-event.");
        return;
      }

      // Same state rule as for LOADED. Because mReadySent is already true, a later call cannot
      // retry.
      if (State != GatewayState.StartOfGatewayInitiated)
      {
        var message = $"{nameof(OnServicesLoaded)} - READY-event not broadcasted due to state \"{State}\".";
        mCoreLog.LogCritical(message);
        TerminationInfo.Add(message);
        State = GatewayState.GatewayStopTransitionStarted;
        return;
      }

      try
      {
        // Reaching this point cancels the pending LOADED timeout before READY arms its own.
        DisableAndDisposeStateChangeTimer();

        var invocationList = Ready.GetInvocationList();
        if (invocationList.Length > 0)
        {
          var message = Invariant($" - Broadcasting READY-event to adapters and components [{invocationList.Count()} subscribers].");
          mCoreLog.LogInformation($"{nameof(OnReady)}" + message);
          // the timer runs before the broadcast: a quick reply must find it and stop it
          if (GetService<IConfigurationManagerService>().StateTransitionTimeouts.ContainsKey(StateTransitionTimeoutType.BroadcastSuccessTimeout))
          {
            SelectedReason = GatewayReasonSelection.ReadyBroadcastTimeout;
            CreateStateChangeTimer(GatewayState.GatewayStopTransitionStarted,
              GetService<IConfigurationManagerService>().StateTransitionTimeouts[StateTransitionTimeoutType.BroadcastSuccessTimeout],
              StateChangeTimerCallback);
            SelectedReason = GatewayReasonSelection.StateTransition;
          }

          foreach (var invocationItem in invocationList)
          {
            var invocation = (EventHandler<EventArgs>)invocationItem;

            // Same per-handler task and outcome handling as for LOADED: a cancelled or faulted
            // READY handler terminates the gateway.
            var readyTask = Task.Run(() => invocation.Invoke(this, EventArgs.Empty));
            readyTask.ContinueWith((i) =>
            {
              var message = Invariant($" - READY-event cancelled [task id# {readyTask.Id}].");
              mCoreLog.LogCritical($"{nameof(OnReady)}" + message);
              RaiseFatalError($"{nameof(OnReady)} - {message}");
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnCanceled, TaskScheduler.Default);

            readyTask.ContinueWith((i) =>
            {
              var message = Invariant($" - READY-event failed [task id# {readyTask.Id}].");
              mCoreLog.LogCritical($"{nameof(OnReady)}" + message);
              RaiseFatalError($"{nameof(OnReady)} - {message}");
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

            readyTask.ContinueWith((i) =>
            {
              var message = Invariant($" - READY-event completed [task id# {readyTask.Id}].");
              mCoreLog.LogDebug($"{nameof(OnReady)}" + message);
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
          }
        }
      }
      catch (Exception e)
      {
        mRunLog.LogCritical(e, $"{nameof(ServicesHandler)}: Failed to broadcast \"Ready\" event.");
        throw;
      }
    }
    #endregion

    #region ******************** Go ********************
    public event EventHandler<EventArgs> Go;

    public void OnGo()
    {
      if (mGoSent)
      {
        return;
      }

      mGoSent = true;

      if (Go == null)
      {
        mCoreLog.LogWarning($"{nameof(OnGo)} - no subscribers of GO-event.");
        return;
      }

      // Same state rule as for LOADED and READY; GO is not retried after a refusal.
      if (State != GatewayState.StartOfGatewayInitiated)
      {
        var message = $"{nameof(OnServicesLoaded)} - GO-event not broadcasted due to state \"{State}\".";
        mCoreLog.LogCritical(message);
        TerminationInfo.Add(message);
        State = GatewayState.GatewayStopTransitionStarted;
        return;
      }

      try
      {
        // Cancels the READY timeout. The GO timeout armed next is disposed by the next granted
        // state change or by Dispose.
        DisableAndDisposeStateChangeTimer();
        
        var invocationList = Go.GetInvocationList();
        if (invocationList.Length > 0)
        {
          var message = Invariant($" - Broadcasting GO-event to adapters and components [{invocationList.Count()} subscribers].");
          mCoreLog.LogInformation($"{nameof(OnGo)} {message}");
          // the timer runs before the broadcast: a quick reply must find it and stop it
          if (GetService<IConfigurationManagerService>().StateTransitionTimeouts.ContainsKey(StateTransitionTimeoutType.BroadcastSuccessTimeout))
          {
            SelectedReason = GatewayReasonSelection.GoBroadcastTimeout;
            CreateStateChangeTimer(GatewayState.GatewayStopTransitionStarted,
              GetService<IConfigurationManagerService>().StateTransitionTimeouts[StateTransitionTimeoutType.BroadcastSuccessTimeout],
              StateChangeTimerCallback);
            SelectedReason = GatewayReasonSelection.StateTransition;
          }

          foreach (var invocationItem in invocationList)
          {
            var invocation = (EventHandler<EventArgs>)invocationItem;

            var goTask = Task.Run(() => invocation.Invoke(this, EventArgs.Empty));
            goTask.ContinueWith((i) =>
            {
              var message = Invariant($" - GO-event cancelled [task id# {goTask.Id}].");
              mCoreLog.LogCritical($"{nameof(OnGo)} {message}");
              RaiseFatalError($"{nameof(OnGo)} - {message}");
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnCanceled, TaskScheduler.Default);

            goTask.ContinueWith((i) =>
            {
              var message = Invariant($" - GO-event failed [task id# {goTask.Id}].");
              mCoreLog.LogCritical($"{nameof(OnGo)} {message}");
              RaiseFatalError($"{nameof(OnGo)} - {message}");
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

            goTask.ContinueWith((i) =>
            {
              var message = Invariant($" - GO-event completed [task id# {goTask.Id}].");
              mCoreLog.LogDebug($"{nameof(OnGo)}" + message);
            }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
          }
        }
      }
      catch (Exception e)
      {
        mRunLog.LogCritical(e, $"{nameof(ServicesHandler)}: Failed to broadcast \"GO\" event.");
        throw;
      }
    }
    #endregion

    #region ******************** GatewayStateChanged ********************
    public event EventHandler<GatewayStateChangedEventArgs> GatewayStateChanged;
    #endregion
    #endregion

    #region ******************** Public properties and methods ********************       
    // Selected reason when changing state.
    public GatewayReasonSelection SelectedReason { get; set; }

    public GatewayState State
    {
      get { return mState; }
      set
      {
        if (IsDisposed)
        {
          throw new ObjectDisposedException($"{nameof(ServicesHandler)}.{nameof(State)}()");
        }

        // A transition refused by IsGrantedTransition is ignored without an exception, an event or
        // any timer change.
        lock (StateChangedLock)
        {
          try
          {
            if (IsGrantedTransition(value))
            {
              // The reason is computed from the target state and the current SelectedReason before
              // the change is applied.
              OnGatewayStateChanged(value, GetGatewayReason(value));
            }
            return;            
          }
          catch (Exception e)
          {
            mRunLog.LogCritical(e, $"{nameof(State)} - Failed to set Gateway state. Cause: {e.Message}");
            throw;
          }
        }
      }
    }    

    private GatewayReason GetGatewayReason(GatewayState state)
    {
      // A state missing from the table also yields StateTransition.
      if (mGatewayReasons == null || !mGatewayReasons.ContainsKey(state))
      {
        return GatewayReason.StateTransition;
      }

      IList<GatewayReason> reasons = mGatewayReasons[state];
      
      // SelectedReason's integer value indexes the state's reason list.
      // GatewayStopTransitionStarted has four reasons, so values 0 to 3 pick ExceptionCaught,
      // BroadcastFailedTimeout, BroadcastCanceledTimeout or RequestStopOfGateway, and 4 or more
      // falls back to StateTransition. A state with a one-entry list accepts only 0.
      return reasons == null || reasons.Count <= (int)SelectedReason ? GatewayReason.StateTransition : reasons[(int)SelectedReason];
    }
    #endregion

    #region ******************** Private methods ********************
    private void OnGatewayStateChanged(GatewayState newState, GatewayReason reason)
    {
      try
      {
        var oldstate = mState;
        mState = newState;
        // ExceptionCaught transitions are logged at critical level, and all others as information.
        if (reason == GatewayReason.ExceptionCaught)
        {
          mCoreLog?.LogCritical(Invariant($"{nameof(OnGatewayStateChanged)} - Gateway state changed from \"{oldstate}\" to \"{newState}\". Reason: {reason}"));
        }
        else
        {
          mCoreLog?.LogInformation(Invariant($"{nameof(OnGatewayStateChanged)} - Gateway state changed from \"{oldstate}\" to \"{newState}\". Reason: {reason}"));
        }

        // Every granted transition cancels the pending timeout, so a timer only fires if the state
        // stays where it was armed.
        DisableAndDisposeStateChangeTimer();
        if (!mIsTerminating)
        {
          switch (mState)
          {
            // Create timer for termination.
            case GatewayState.GatewayStopTransitionStarted:
              // Entering the stop state arms a second deadline: if
              // TerminationPendingTransitionToStopped is not reached within
              // TransitionToTerminateTimeout, the timer forces it. Without that configured key no
              // deadline is set.
              if (GetService<IConfigurationManagerService>().StateTransitionTimeouts.ContainsKey(StateTransitionTimeoutType.TransitionToTerminateTimeout))
              {
                CreateStateChangeTimer(GatewayState.TerminationPendingTransitionToStopped,
                  GetService<IConfigurationManagerService>().StateTransitionTimeouts[StateTransitionTimeoutType.TransitionToTerminateTimeout],
                  StateChangeTimerCallback);
              }
              break;

            case GatewayState.TerminationPendingTransitionToStopped:
              // Set before the broadcast below, so this transition is still announced but every
              // later one is not.
              mIsTerminating = true;
              mCoreLog.LogInformation(Invariant($"{nameof(OnGatewayStateChanged)} - further state change notifications inhibited due to {mState}."));
              break;

            case GatewayState.Idle:
              break;
          }

          // All handlers get the same args object and run on their own tasks. Unlike the startup
          // broadcasts, their failures are only logged and do not terminate the gateway.
          var invocationList = GatewayStateChanged?.GetInvocationList();
          if (invocationList != null && invocationList.Length > 0)
          {
            var args = new GatewayStateChangedEventArgs(mState, oldstate, reason);
            foreach (var invocationItem in invocationList)
            {
              var invocation = (EventHandler<GatewayStateChangedEventArgs>)invocationItem;

              var eventTask = Task.Run(() => invocation.Invoke(this, args));
              eventTask.ContinueWith((i) =>
              {
                string message = Invariant($" - GatewayStateChanged event cancelled [task id# {eventTask.Id}, state {mState}].");
                mCoreLog.LogCritical($"{nameof(OnGatewayStateChanged)}" + message);                
              }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnCanceled, TaskScheduler.Default);

              eventTask.ContinueWith((i) =>
              {
                string message = Invariant($" - GatewayStateChanged event failed [task id# {eventTask.Id}, state {mState}].");
                mCoreLog.LogCritical($"{nameof(OnGatewayStateChanged)}" + message);                
              }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

              eventTask.ContinueWith((i) =>
              {
                string message = Invariant($" - GatewayStateChanged event completed [task id# {eventTask.Id}, state {mState}].");
                mCoreLog.LogDebug($"{nameof(OnGatewayStateChanged)}" + message);
              }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
            }
          }
        }

        // Runs regardless of mIsTerminating. Each granted entry into
        // TerminationPendingTransitionToStopped cancels the timer, sends RequestStopOfGateway with
        // the collected termination info and releases the stop semaphore, all still inside the
        // State setter's lock.
        switch (mState)
        {
          case GatewayState.TerminationPendingTransitionToStopped:
            DisableAndDisposeStateChangeTimer();
            GetService<IReportService>().RaiseNotification(GatewayNotification.RequestStopOfGateway,
              Invariant($"Reason: {reason}"), Invariant($"{GetTerminationInfo()}"));            
            InitiateStopOfGateway();
            break;
        }
      }
      catch (Exception e)
      {
        // Failures from the report service or the semaphore release also land here and propagate
        // out of the State setter.
        mRunLog.LogCritical(e, $"{nameof(OnGatewayStateChanged)} - Failed to broadcast \"GatewayStateChanged\" event.");
        throw;
      }
    }

    private void CreateStateChangeTimer(GatewayState expectedGatewayState, int timeout, TimerCallback callback)
    {
      try
      {
        DisableAndDisposeStateChangeTimer();
        // A due time of timeout milliseconds with a period of -1 makes the timer fire once, and
        // expectedGatewayState is passed to the callback as its state argument. For example, a
        // timeout of 5000 gives a single callback about five seconds later.
        StateChangeTimer = new Timer(callback, expectedGatewayState, timeout, -1);
        mCoreLog.LogDebug($"{nameof(CreateStateChangeTimer)} - Created state change timer at state {State} due to reason {GetGatewayReason(State)}. Timeout: {timeout}. Expected state: {expectedGatewayState}.");
      }
      catch (Exception e)
      {
        // Resets SelectedReason so that a failure while arming does not leave a timeout reason in
        // place for the next transition.
        SelectedReason = GatewayReasonSelection.StateTransition;
        mCoreLog.LogError(e, $"{nameof(CreateStateChangeTimer)} - Cannot create state change timer.");
        throw;
      }
    }

    private void DisableAndDisposeStateChangeTimer()
    {
      // Change(-1, -1) stops any further firing before the handle is disposed; with no timer, both
      // calls are skipped.
      StateChangeTimer?.Change(-1, -1);
      DisposeStateChangeTimer();
    }

    private void DisposeStateChangeTimer()
    {
      StateChangeTimer?.Dispose();
      StateChangeTimer = null;
      mCoreLog.LogDebug($"{nameof(DisableAndDisposeStateChangeTimer)} - Disposed state change timer.");
    }

    private void StateChangeTimerCallback(object expectedGatewayState)
    {
      // Runs on a pool thread and clears its own timer first. If the state already equals the
      // target, nothing happens; otherwise the reason is recorded and the State setter, with its
      // validator, makes the change.
      DisposeStateChangeTimer();
      if (mState != (GatewayState)expectedGatewayState)
      {
        mCoreLog.LogInformation($"{nameof(StateChangeTimerCallback)} - State {expectedGatewayState} set by timer timeout.");
        TerminationInfo.Add(Invariant($"State {expectedGatewayState} set by timer timeout."));
        State = (GatewayState)expectedGatewayState;
      }
    }

    private string GetTerminationInfo()
    {
      try
      {
        // The text is an empty line, a header line, one line per TerminationInfo entry in
        // insertion order, then an end marker with no trailing newline.
        var terminationInfo = new StringBuilder();
        terminationInfo.AppendLine();
        terminationInfo.AppendLine("########################  Gateway termination info:");
        foreach (var info in TerminationInfo)
        {
          terminationInfo.AppendLine(info);
        }
        terminationInfo.Append("########################  === (end-of-info) ===");
        return terminationInfo.ToString();
      }
      catch (Exception e)
      {
        // On failure the error is logged and an empty text is returned, so the caller still sends
        // its stop notification.
        mRunLog.LogError(e, $"{nameof(GetTerminationInfo)} - Failed to get termination info text.");
        return string.Empty;
      }
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
    {
      // Subscribed for the whole AppDomain: any unhandled exception records its message and
      // requests termination, which ends in releasing the stop semaphore.
      TerminationInfo.Add(Invariant($"{nameof(OnUnhandledException)} - catched unhandled exception: {((Exception)args.ExceptionObject).Message}"));
      State = GatewayState.TerminationPendingTransitionToStopped;
    }

    private void AttachUnhandledExceptionHandler()
    {
      // Called from Initialize; each call adds one more subscription.
      AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
    }

    private void RaiseFatalError(string cause)
    {
      // Used by the broadcast continuations. The cause is kept for the termination report, and the
      // gateway goes straight to TerminationPendingTransitionToStopped without the stop state's
      // deadline.
      TerminationInfo.Add(cause);
      State = GatewayState.TerminationPendingTransitionToStopped;
    }
    #endregion
  }
}
