/*
 * Writes gateway notifications to the event log and broadcasts them to subscribers of the
 * Notification event. Initialize subscribes to the services handler's state changes and switches
 * on pending mode, so notifications raised before the gateway reaches Running are queued in
 * mPendingNotifications. When Running arrives they are replayed. Both paths hold
 * mNotificationLock, which serializes raising and replaying. Each subscriber runs on its own
 * thread-pool task, and a cancelled or faulted handler puts the gateway into FatalErrorOccurred.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.Exceptions;

using GWLogger = Mimera.GatewayCore.GatewayLogger.Logger;

namespace Mimera.GatewayCore.PDC.Reports
{
    /// <summary>
    /// Reports and Notification Service
    /// </summary>
    public class ReportService : IReportService, IReports, INotifications, IService, IDisposable
    {
        // Instantiate the GW Run and Core loggers
        private static readonly ILogger mRunLog = GWLogger.CreateRunLogger(typeof(ReportService));
        private static readonly ILogger mCoreLog = GWLogger.CreateCoreLogger(typeof(ReportService));

        /// <summary>
        /// Guards mPendingNotifications and the IsPending switch. RaiseNotification and the Running
        /// handler both take it, so no notification can be queued after the replay has cleared the
        /// list.
        /// </summary>
        private readonly object mNotificationLock = new object();
        private IServicesHandler mServicesHandler;
		/// <summary>
		/// Null until Initialize creates it; Dispose tolerates that through a null-conditional
		/// call.
		/// </summary>
		private List<GatewayNotificationEventArgs> mPendingNotifications;

        /// <summary>
        /// Defaults to false, so before Initialize notifications are broadcast directly. From
        /// Initialize until the Running state they are buffered instead.
        /// </summary>
        private bool IsPending { get; set; }

        #region IService Members

        /// <summary>
        /// Initializes service.
        /// </summary>
        public void Initialize(IServicesHandler serviceHandler)
        {
            // Initializing a disposed instance would re-subscribe to state changes that Dispose
            // already removed.
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant(
                    $"{nameof(ReportService)}.{nameof(Initialize)}({serviceHandler})"));
            }

            try
            {
                mServicesHandler = serviceHandler;
                // With a null handler nothing subscribes to state changes, so no Running state is
                // ever seen and notifications stay buffered.
                if (mServicesHandler != null)
                {
                    mServicesHandler.GatewayStateChanged += OnGatewayStateChanged;
                }

                mPendingNotifications = new List<GatewayNotificationEventArgs>();
                // Set only after the list exists, so OnPostGatewayNotification never adds to a
                // null list.
                IsPending = true;
            }
            catch (Exception ex)
            {
                mCoreLog?.LogCritical(ex, FormattableString.Invariant(
                    $"{nameof(Exception)} occurred in method {nameof(Initialize)}."));

                // The critical entry is logged here and the failure is rethrown wrapped, with the
                // original exception kept as the inner exception.
                throw new GatewayServiceException(FormattableString.Invariant(
                    $"{nameof(Exception)} occurred in method {nameof(Initialize)}."), mCoreLog, LogLevel.Critical, ex);
            }
        }

        #endregion

        // Backing field for the disposal state.
        private bool mDisposed;

        /// <summary>
        /// Gets disposal state for the class.
        /// </summary>
        protected bool IsDisposed
        {
            get
            {
                // Reads under DisposeLock; the flag itself is written at the end of Dispose(bool).
                lock (DisposeLock)
                {
                    return mDisposed;
                }
            }
        }

        /// <summary>
        /// Disposes resources.
        /// </summary>
        public void Dispose()
        {
            // Calling our helper method to handle disposal.
            Dispose(disposing: true);

            // Request garbage collector not to call destructor on object.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor of the class to ensure that all unmanaged resources are disposed.
        /// </summary>
        ~ReportService()
        {
            // A common helper method to dipose managed and, potentionally unmanaged, resources.
            Dispose(disposing: false);
        }

        /// <summary>
        /// A common method for releasing managed and, potentially unmanaged, resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // When called from the finalizer (disposing false), managed objects are left alone and
            // only the flag is set.
            if (disposing == true)
            {
                // Release managed resources.
                lock (mNotificationLock)
                {
                    mPendingNotifications?.Clear();
                }

                if (mServicesHandler != null)
                {
                    // Unsubscribing stops later Running states from replaying into a disposed
                    // instance.
                    mServicesHandler.GatewayStateChanged -= OnGatewayStateChanged;
                }
            }

            mDisposed = true;
        }

        protected object DisposeLock { get; } = new object();


        #region IReportService

        /// <summary>
        /// Gets information about running instance Gateway Core
        /// </summary>
        public string GetInformation => mServicesHandler.GetService<IConfigurationManagerService>()
                                                    .GetInformation();

        #endregion


        #region IReports

        /// <summary>
        /// Runs on the thread that raises GatewayStateChanged. Exceptions are logged rather than
        /// rethrown so the raiser is not disturbed.
        /// </summary>
        private void OnGatewayStateChanged(object sender, GatewayStateChangedEventArgs e)
        {
            try
            {
                mCoreLog.LogDebug(FormattableString.Invariant(
                    $"{nameof(ReportService)} - retrieved Gateway state {e.NewState}"));

                // Only Running is acted on; every other state is ignored and the buffer is kept.
                switch (e.NewState)
                {
                    case GatewayState.Running:
                        lock (mNotificationLock)
                        {
                            // Cleared before the loop so each replayed call broadcasts instead of
                            // adding back into the list being enumerated, which would throw.
                            IsPending = false;

                            foreach(var arg in mPendingNotifications)
                            {
                                mRunLog.LogDebug(FormattableString.Invariant(
                                    $"{nameof(ReportService)} - post pending gateway notification {arg.Notification} - {arg.Message}"));

                                // Replayed items are not written to the event log again; that
                                // happened when they were first raised.
                                OnPostGatewayNotification(arg.Notification, arg.Message, arg.HelpText);
                            }

                            mPendingNotifications.Clear();
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                mCoreLog?.LogError(ex, FormattableString.Invariant(
                    $"{nameof(Exception)} occurred in method {nameof(OnGatewayStateChanged)}. Cause: {ex.Message}."));
            }
        }

        /// <summary>
        /// Broadcasts Gateway notification
        /// </summary>
        public void RaiseNotification(GatewayNotification type, string text, string helpText)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant(
                    $"{nameof(ReportService)}.{nameof(RaiseNotification)}({type}, {text}, {helpText})"));
            }

            lock (mNotificationLock)
            {
                try
                {
                    // The event log write happens even while notifications are pending, so the log
                    // records them at raise time.
                    WriteToEventLog(type, text, helpText);
                    OnPostGatewayNotification(type, text, helpText);
                }
                catch (Exception ex)
                {
                    mRunLog.LogCritical(FormattableString.Invariant(
                        $"{nameof(Exception)} occurred in method {nameof(RaiseNotification)}. Cause: {ex.Message}."));
                    // The caller still receives the original exception with its stack after it is
                    // logged here.
                    throw;
                }
            }
        }

        /// <summary>
        /// Broadcasts Gateway notification
        /// </summary>
        public void RaiseNotification(GatewayNotification type, string text)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant(
                    $"{nameof(ReportService)}.{nameof(RaiseNotification)}({type}, {text})"));
            }

            lock (mNotificationLock)
            {
                try
                {
                    // Same flow as the three-argument overload, with empty help text.
                    WriteToEventLog(type, text, string.Empty);
                    OnPostGatewayNotification(type, text, string.Empty);
                }
                catch (Exception ex)
                {
                    mRunLog.LogCritical(FormattableString.Invariant(
                        $"{nameof(Exception)} occurred in method {nameof(RaiseNotification)}. Cause: {ex.Message}."));
                    throw;
                }
            }
        }

        /// <summary>
        /// Occurs when notification has been posted by the Gateway.
        /// </summary>
        public event EventHandler<GatewayNotificationEventArgs> Notification;

        #endregion

        /// <summary>
        /// Maps notification type to event log severity: Alarm is Error, Warning is Warning, any
        /// other type is Information. Status is Error only if the text contains
        /// "FatalErrorOccurred", otherwise Warning.
        /// </summary>
        private static void WriteToEventLog(GatewayNotification type, string text, string helpText)
        {
            EventLogEntryType eventLogType = EventLogEntryType.Information;

            switch (type)
            {
                case GatewayNotification.Alarm:
                    eventLogType = EventLogEntryType.Error;
                    break;
                case GatewayNotification.Warning:
                    eventLogType = EventLogEntryType.Warning;
                    break;
                case GatewayNotification.Status:
                    eventLogType = text.Contains("FatalErrorOccurred") ? EventLogEntryType.Error : EventLogEntryType.Warning;
                    break;
            }

            // For example, Warning with text "Queue full" and empty help text gives "Gateway Core
            // Warning - Queue full. ." in the log.
            ConfigurationManagerService.WriteToEventLog(FormattableString.Invariant($"Gateway Core {type} - {text}. {helpText}."), eventLogType);
        }

        private void OnPostGatewayNotification(GatewayNotification type, string text, string helpText)
        {
            try
            {
                // Write notifications to Gateway Notification Framework
                var args = new GatewayNotificationEventArgs(type, text, helpText);
                // Buffered args keep type, text and help text so the Running handler can replay
                // them unchanged.
                if (IsPending)
                {
                    var cause = FormattableString.Invariant(
                        $"{nameof(ReportService)} - adding gateway notification {type} - {text} to pending list. Cause: Gateway not initialized.");

                    mCoreLog.LogDebug(cause);
                    mPendingNotifications.Add(args);
                }
                else
                {
                    // Snapshot of the subscribers at this moment. With none subscribed the
                    // notification is dropped, not buffered.
                    var invokeNotification = Notification?.GetInvocationList();
                    if (invokeNotification == null ||
                        invokeNotification.Length == 0)
                    {
                        return;
                    }
                    // Each handler gets its own Task.Run and is not awaited. The caller returns
                    // while handlers may still be running, and one handler's failure does not stop
                    // the others.
                    foreach (var invokation in invokeNotification)
                    {
                        // cast to exact event
                        var invokationItem = (EventHandler<GatewayNotificationEventArgs>) invokation;

                        // invoke target event
                        var task = Task.Run(() => invokationItem.Invoke(this, args));

                        // determine the task status and it's associated continuation
                        task.ContinueWith(i =>
                        {
                            // The three continuations use mutually exclusive options, so exactly
                            // one runs per task, depending on whether it was cancelled, faulted or
                            // completed.
                            var logMessage = FormattableString.Invariant(
                                $" - Notification event cancelled [task id# {task.Id}, notification '{type}'].");

                            // task.Id here is the handler task, not the continuation, so the log
                            // line identifies which invocation ended.
                            mCoreLog.LogCritical(FormattableString.Invariant(
                                $"{nameof(OnPostGatewayNotification)} - {logMessage}"));

                            RaiseFatalError(FormattableString.Invariant(
                                $"{nameof(OnPostGatewayNotification)} - {logMessage}"));
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnCanceled,
                        TaskScheduler.Default);

                        // Fires when the handler threw. Its exception is not logged, only the task
                        // id and notification type.
                        task.ContinueWith(i =>
                        {
                            var logMessage = FormattableString.Invariant(
                                $" - Notification event failed [task id# {task.Id}, notification '{type}'].");

                            mCoreLog.LogCritical(FormattableString.Invariant(
                                $"{nameof(OnPostGatewayNotification)} - {logMessage}"));

                            RaiseFatalError(FormattableString.Invariant(
                                $"{nameof(OnPostGatewayNotification)} - {logMessage}"));
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnFaulted,
                        TaskScheduler.Default);

                        // A successful handler leaves only a debug entry.
                        task.ContinueWith(i =>
                        {
                            var logMessage = FormattableString.Invariant(
                                $" - Notification event completed [task id# {task.Id}, notification '{type}'].");

                            mCoreLog.LogDebug(FormattableString.Invariant(
                                $"{nameof(OnPostGatewayNotification)} - {logMessage}"));
                        },
                        CancellationToken.None,
                        TaskContinuationOptions.OnlyOnRanToCompletion,
                        TaskScheduler.Default);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrown so RaiseNotification logs it again and passes it to its caller. From
                // the Running handler it ends in that handler's catch.
                mRunLog.LogCritical(FormattableString.Invariant(
                    $"{nameof(OnGatewayStateChanged)} - Failed to broadcast \"Notification\" event. Cause: {ex.Message}."));
                throw;
            }
        }

	    /// <summary>
	    /// Shared with the continuations above, so it runs on thread-pool threads and uses
	    /// mServicesHandler without taking mNotificationLock.
	    /// </summary>
	    private void RaiseFatalError(string cause)
	    {
	        // The cause is recorded before the state change, so it is already in TerminationInfo
	        // when FatalErrorOccurred is set.
	        mServicesHandler.TerminationInfo.Add(cause);
            mServicesHandler.State = GatewayState.FatalErrorOccurred;
	    }
	}
}
