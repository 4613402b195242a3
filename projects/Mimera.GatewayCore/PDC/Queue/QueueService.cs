/*
 * Keeps the gateway's message queues in memory, grouped by deployment channel, and answers lookups
 * against them. Initialize must run first: it stores the services handler, registers the API
 * factory and creates the channel dictionary that every other method reads. CreateDeploymentQueues
 * fills that dictionary from the deployment image by creating supplier queues and then attaching
 * deposit clients to them, and CreateQueue adds supplier queues at runtime. When configuration
 * enables it, a background loop watches supplier queue counts against warning and error levels and
 * can put the gateway into ErrorTerminate. Dispose stops that loop, unregisters the factory and
 * disposes every channel's queue list.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;

using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Queue;
using Mimera.GatewayCore.PDC.Reports;
using Microsoft.Extensions.Logging;
using Mimera.GatewayCore.Api.Gateway;
using System.Threading.Tasks;

namespace Mimera.GatewayCore.PDC.Queue
{
    /// <summary>
    /// The QueueService class implements the message queue API.
    /// </summary>
    public sealed class QueueService : IQueueService
    {
        /// <summary>
        /// The run logger is used by the monitoring loop for load alerts, and the core logger is
        /// used for service setup and lookup messages.
        /// </summary>
        private static readonly ILogger mRunLog = Mimera.GatewayCore.GatewayLogger.Logger.CreateRunLogger(typeof(QueueService));
        private static readonly ILogger mCoreLog = Mimera.GatewayCore.GatewayLogger.Logger.CreateCoreLogger(typeof(QueueService));
        private IServicesHandler mServicesHandler;
        /// <summary>
        /// Maps a channel name to the queues on that channel. It is null until Initialize runs, and
        /// every lookup method indexes into it by channel.
        /// </summary>
        private Dictionary<string, QueueList> mQueueList;
        private const string ApiFactoryName = "GatewayQueueAPIFactory";
        /// <summary>
        /// Written by StartMonitor, Dispose and the monitoring task itself, and read by the task on
        /// every pass. It is volatile so that a stop request made on another thread ends the loop
        /// at its next check.
        /// </summary>
        private volatile bool mMonitorRunning;

        /// <summary>
        /// Each read calls IsMonitorEnabled, so the "MonitorQueues" settings are read again and the
        /// scan period and timeout are reset every time.
        /// </summary>
        private bool MonitorEnabled
        {
            get
            {
                return IsMonitorEnabled();
            }
        }
        /// <summary>
        /// Interval in milliseconds between monitoring passes, used both for Task.Delay and as the
        /// step subtracted from a monitor's fatal-error countdown.
        /// </summary>
        private int MonitorScanPeriod { get; set; }
        /// <summary>
        /// Milliseconds a queue may stay at or above its error level before the monitor moves the
        /// gateway to ErrorTerminate.
        /// </summary>
        private int MonitorFatalErrorTimeout { get; set; }


        /// <summary>
        /// Gets the unique name of the api implementation factory.
        /// </summary>
        public string FactoryName
        {
            get
            {
                return ApiFactoryName;
            }
        }

        /// <summary>
        /// Indicates whether any queue has the routing attribute enabled.
        /// </summary>
        /// <returns><tt>true</tt> if Gateway routing must be enabled; otherwise <tt>false</tt>.</returns>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public bool IsQueueRoutingRequired()
        {
            // Every public member checks disposal first and throws instead of reading a cleared or
            // disposed queue list.
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(QueueService)}.{nameof(this.IsQueueRoutingRequired)}()"));
            }

            // Before Initialize, or before any queue exists, no routing can be required.
            if (mQueueList == null || mQueueList.Count == 0)
            {
                return false;
            }

            bool routingRequired = false;

            // The result reflects only queues created so far, including routing raised by deposit
            // attachments, so it is meaningful after CreateDeploymentQueues. Null entries are
            // skipped, and the search stops at the first queue whose routing is anything other
            // than Disabled.
            foreach (QueueList queues in mQueueList.Values)
            {
                foreach (KeyValuePair<string, QueueListItem> entry in queues)
                {
                    QueueListItem queue = entry.Value;

                    if (queue != null && queue.Routing != RoutingType.Disabled)
                    {
                        routingRequired = true;
                        break;
                    }
                }

                if (routingRequired)
                {
                    break;
                }
            }

            if (routingRequired)
            {
                mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(IsQueueRoutingRequired)} - routing is specified to be used by message queues."));
            }
            else
            {
                mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(IsQueueRoutingRequired)} - routing is NOT specified to be used by message queues."));
            }

            return routingRequired;
        }

        /// <summary>
        /// Create supplier queue objects according to the deployment image.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public void CreateDeploymentQueues()
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(QueueService)}.{nameof(this.CreateDeploymentQueues)}()"));
            }

            mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateDeploymentQueues)} fetch configured queues and add them to queue list."));

            ///////////////////////////////////////////////////////////////////////
            // create the queues

            IList<IDeploymentQueue> supplierQueues = mServicesHandler.GetService<Configuration.IConfigurationManagerService>().GatewayDeploymentUtility?.GetSupplierQueues();

            // The performance-run flag is read once and copied onto each deployment queue created
            // below.
            bool performanceRunEnabled = mServicesHandler.GetService<Configuration.IConfigurationManagerService>().IsPerformanceRunEnabled();

            // When there are no supplier queues, or Initialize has not created the dictionary, the
            // method logs and returns early, so neither deposit attachment nor monitoring happens.
            if (supplierQueues != null && mQueueList != null)
            {
                ConfigurationManagerService.WriteToEventLog(FormattableString.Invariant($"{nameof(QueueService)} - creating {supplierQueues.Count} message queues (receive) according to deployment image."), EventLogEntryType.Information);

                foreach (IDeploymentQueue item in supplierQueues)
                {
                    try
                    {
                        QueueListItem queue = new QueueListItem();
                        queue.IsPerformanceRunEnabled = performanceRunEnabled;
                        queue.GUID = item.GUID;
                        queue.Channel = item.Channel;
                        queue.Name = item.Name;
                        // Enum.Parse throws on a type string that names no QueueType member. The
                        // catch below logs and rethrows, and queues already added in earlier
                        // iterations stay in the list.
                        queue.Type = (QueueType)Enum.Parse(typeof(QueueType), item.Type);
                        queue.Capacity = item.Capacity;
                        queue.PeekCount = 0;
                        queue.Monitoring = item.Monitoring;
                        queue.WarningLevel = item.WarningLevel;
                        queue.ErrorLevel = item.ErrorLevel;
                        queue.Owner = item.Owner;
                        queue.IsDeploymentQueue = true;
                        // This is the supplier-side routing only. Deposit attachments further down
                        // may raise it to ReceivingClient or BothSides.
                        queue.Routing = item.Routing ? RoutingType.Enabled : RoutingType.Disabled;

                        string details = FormattableString.Invariant($"[Name = {queue.Name} GUID = {queue.GUID} Channel = {queue.Channel} Type = {queue.Type} Owner = {queue.Owner} Routing = {queue.Routing}].");

                        mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateDeploymentQueues)} create queue item {details}"));

                        //
                        // check if a new queue list must be created or if its already created
                        QueueList queues;

                        // The first queue seen on a channel creates that channel's QueueList.
                        // Later queues on the same channel are added to the existing list.
                        if (!mQueueList.ContainsKey(item.Channel))
                        {
                            mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateDeploymentQueues)} - create new queue list for channel '{item.Channel}'."));

                            queues = new QueueList();
                            queues.AddItem(queue.GUID, queue);
                            mQueueList.Add(queue.Channel, queues);
                        }
                        else
                        {
                            queues = mQueueList[item.Channel];
                            queues.AddItem(queue.GUID, queue);
                        }
                    }
                    catch (Exception exception)
                    {
                        mCoreLog.LogError(exception, FormattableString.Invariant($"Failed to create deployment queue."));
                        throw;
                    }
                }

                /////////////////////////////////////////////////////////
                // create queue references (enable store access)

                IList<IDeploymentQueue> depositQueues = mServicesHandler.GetService<Configuration.IConfigurationManagerService>().GatewayDeploymentUtility?.GetDepositQueues();

                if (depositQueues != null)
                {
                    ConfigurationManagerService.WriteToEventLog(FormattableString.Invariant($"{nameof(QueueService)} - creating {depositQueues.Count} message queue references (post) according to deployment image."), EventLogEntryType.Information);

                    foreach (IDeploymentQueue item in depositQueues)
                    {
                        bool wasAttached = false;

                        if (mQueueList.ContainsKey(item.Channel))
                        {
                            // The loop does not stop at the first match, so every entry in the
                            // channel whose GUID equals the deposit's GUID receives the client.
                            foreach (KeyValuePair<string, QueueListItem> entry in mQueueList[item.Channel])
                            {
                                QueueListItem queue = entry.Value;

                                if (string.Equals(queue.GUID, item.GUID, StringComparison.InvariantCulture))
                                {
                                    mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateDeploymentQueues)} - attaching client {item.Owner} to enable DEPOSIT at queue {queue.GUID}."));

                                    // Adding the owner to Clients is what makes this queue appear
                                    // in GetDescriptorDepositQueue and GetDepositQueue for that
                                    // client.
                                    queue.Clients.Add(item.Owner);

                                    if (item.Routing)
                                    {
                                        // Routing is combined from both sides. Disabled becomes
                                        // ReceivingClient, while Enabled (set by the supplier) or
                                        // ReceivingClient (set by an earlier routed deposit)
                                        // becomes BothSides.
                                        queue.Routing = queue.Routing.Equals(RoutingType.Disabled) ? RoutingType.ReceivingClient : RoutingType.BothSides;

                                        mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateDeploymentQueues)} - enabled routing for DEPOSIT queue {queue.GUID} Routing = {queue.Routing}."));
                                    }

                                    wasAttached = true;
                                }
                            }
                        }

                        // A deposit whose channel or GUID matches no supplier queue does not stop
                        // deployment: it is logged as a warning, an Error notification is raised,
                        // and the loop goes on to the next deposit.
                        if (!wasAttached)
                        {
                            string errMessage = FormattableString.Invariant($"{nameof(CreateDeploymentQueues)}-unable to attach client {item.Owner} to enable DEPOSIT at queue {item.GUID}.");

                            mCoreLog.LogWarning(errMessage);
                            mServicesHandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Error, "\"Deployment failed\"", FormattableString.Invariant($"{nameof(CreateDeploymentQueues)}: Failed to deploy deposit queue {item.GUID} for {item.Owner}"));
                        }
                    }
                }
            }
            else
            {
                mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateDeploymentQueues)} - no queues retrieved from configuration."));

                if (mQueueList == null)
                {
                    mCoreLog.LogDebug(FormattableString.Invariant($"The mQueueList is null. Is the Initialize function called?"));
                }

                return;
            }

            // This is reached only when supplier queues were created. The configuration is read
            // here to decide whether the background monitor starts.
            if (MonitorEnabled)
            {
                StartMonitor();
            }
        }

        /// <summary>
        /// Read configuration and check if monitoring functionality is enabled.
        /// </summary>
        /// <returns><tt>True</tt> if monitoring is enabled.</returns>
        private bool IsMonitorEnabled()
        {
            bool monitorEnabled = false;

            // Defaults are assigned on every call, so a setting that is absent or fails to parse
            // falls back to 200 ms and 5000 ms. Values parsed successfully before a later failure
            // are kept.
            MonitorScanPeriod = 200;        // set default value something reasonable, should never be used in practice
            MonitorFatalErrorTimeout = 5000;  // set default value something reasonable, should never be used in practice

            try
            {
                NameValueCollection settings = ConfigurationHandler.GetAppCollection("MonitorQueues");

                if (settings?["MonitorQueuesEnabled"] != null)
                {
                    // The value is compared after upper-casing, so "true", "True" and "TRUE" all
                    // enable monitoring, and any other text disables it.
                    monitorEnabled = string.Equals(settings["MonitorQueuesEnabled"].ToUpperInvariant(), "TRUE", StringComparison.InvariantCulture);

                    if (monitorEnabled && settings["MonitorQueuesScanPeriod"] != null)
                    {
                        // int.Parse throws on non-numeric text. The catch below only logs, so
                        // monitoring can still be reported as enabled while the default period is
                        // kept.
                        MonitorScanPeriod = int.Parse(settings["MonitorQueuesScanPeriod"], CultureInfo.InvariantCulture);
                    }

                    if (monitorEnabled && settings["MonitorQueuesFatalErrorTimeout"] != null)
                    {
                        MonitorFatalErrorTimeout = int.Parse(settings["MonitorQueuesFatalErrorTimeout"], CultureInfo.InvariantCulture);
                    }
                }
            }
            catch (Exception exception)
            {
                string msg = FormattableString.Invariant($"Reading gateway application settings \"MonitorQueues\" failed.");

                mCoreLog.LogError(exception, msg);
            }

            return monitorEnabled;
        }

        /// <summary>
        /// Keyed by queue GUID. It is rebuilt on each StartMonitor call and is iterated by the
        /// monitoring task.
        /// </summary>
        private Dictionary<string, IMonitor> MonitoredQueue
        {
            get;
            set;
        }

        /// <summary>
        /// Creates a monitoring task.
        /// </summary>
        private void StartMonitor()
        {
            // Supplier entries are read from configuration again and used only to find (channel,
            // owner) pairs. The queues actually watched come from the in-memory list through
            // GetSupplierQueue.
            IList<IDeploymentQueue> supplierQueues = mServicesHandler.GetService<Configuration.IConfigurationManagerService>().GatewayDeploymentUtility?.GetSupplierQueues();

            if (supplierQueues == null || supplierQueues.Count == 0)
            {
                string msg = FormattableString.Invariant($"{nameof(StartMonitor)} - no message queues configured; monitoring aborted.");

                mCoreLog.LogWarning(msg);
                mServicesHandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Status, "\"Monitoring stopped\"", FormattableString.Invariant($"{nameof(QueueService)} {msg}"));

                return;
            }

            mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(StartMonitor)} - message queues configured; monitoring initializing."));

            MonitoredQueue = new Dictionary<string, IMonitor>();

            foreach (IDeploymentQueue item in supplierQueues)
            {
                // Several configured entries can share a channel and owner, and GetSupplierQueue
                // then returns the same queues for each of them. The GUID check prevents duplicate
                // monitors. The level strings are parsed with int.Parse, and there is no catch
                // here, so non-numeric text throws out to the caller.
                foreach (ISupplier queue in this.GetSupplierQueue(item.Channel, item.Owner))
                {
                    if (queue.Monitoring && !MonitoredQueue.ContainsKey(queue.GUID))
                    {
                        MonitoredQueue.Add(queue.GUID, new Monitor
                        {
                            GUID = queue.GUID,
                            WarningLevel = int.Parse(queue.WarningLevel, CultureInfo.InvariantCulture),
                            WarningRaised = false,
                            ErrorLevel = int.Parse(queue.ErrorLevel, CultureInfo.InvariantCulture),
                            ErrorRaised = false,
                            FatalErrorTimeout = 0,
                            Supplier = queue,
                        });
                    }
                }
            }

            // Queues exist but none has Monitoring set, so no loop is started and a Status
            // notification reports that monitoring stopped.
            if (MonitoredQueue.Count == 0)
            {
                string msg = FormattableString.Invariant($"{nameof(StartMonitor)} - no message queues configured; monitoring aborted.");

                mCoreLog.LogWarning(msg);
                mServicesHandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Status, "\"Monitoring stopped\"", FormattableString.Invariant($"{nameof(QueueService)} {msg}"));

                return;
            }
            
            ConfigurationManagerService.WriteToEventLog(FormattableString.Invariant($"{nameof(QueueService)} - message queue monitoring starting."), EventLogEntryType.Information);

            /////////////////////////////////////////////////////////
            // start monitoring loop
            mMonitorRunning = true;
            // The task is started without being awaited. It runs until mMonitorRunning becomes
            // false, either through Dispose or through a fatal timeout set inside the loop.
            Task.Run(() =>
            {
                try
                {
                    while (mMonitorRunning)
                    {
                        foreach (KeyValuePair<string, IMonitor> entry in MonitoredQueue)
                        {
                            // The values are always created as Monitor in the loop above, so the
                            // cast is needed to reach the mutable fields such as WarningRaised and
                            // FatalErrorTimeout.
                            Monitor monitor = (Monitor)entry.Value;

                            if (monitor != null)
                            {
                                // check warning level
                                if (monitor.Supplier.Count() >= monitor.WarningLevel)
                                {
                                    // The warning is raised once per crossing. For example, with
                                    // WarningLevel 100, a count of 100 notifies once, later passes
                                    // at 100 or above stay silent, a drop to 99 clears the flag,
                                    // and a rise back to 100 notifies again.
                                    if (!monitor.WarningRaised)
                                    {
                                        monitor.WarningRaised = true;

                                        string msg = FormattableString.Invariant($"Queue Monitor: warning level {monitor.WarningLevel} reached at {monitor.GUID}.");

                                        mRunLog.LogWarning(msg);
                                        mServicesHandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Status, "\"Monitoring alert\"", FormattableString.Invariant($"{nameof(QueueService)} {msg}"));
                                    }
                                }
                                else
                                {
                                    monitor.WarningRaised = false;
                                }

                                // check error level
                                if (monitor.Supplier.Count() >= monitor.ErrorLevel)
                                {
                                    if (!monitor.ErrorRaised)
                                    {
                                        monitor.ErrorRaised = true;
                                        // The countdown starts at the configured timeout on the
                                        // first pass that reaches the error level, and the Error
                                        // notification is raised only on that pass.
                                        monitor.FatalErrorTimeout = MonitorFatalErrorTimeout;

                                        string msg = FormattableString.Invariant($"Queue Monitor: error level {monitor.ErrorLevel} reached at {monitor.GUID}. Termination pending - timer {MonitorFatalErrorTimeout} (ms) started.");

                                        mRunLog.LogError(msg);
                                        mServicesHandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Error, "\"Monitoring alert\"", FormattableString.Invariant($"{nameof(QueueService)} {msg}"));
                                    }
                                    else
                                    {
                                        // With the defaults of 5000 ms and a 200 ms period, each
                                        // later pass still at or above the error level subtracts
                                        // 200. The countdown reaches 0 on the 26th consecutive
                                        // pass, about five seconds of continued overload, and the
                                        // gateway is terminated.
                                        monitor.FatalErrorTimeout = monitor.FatalErrorTimeout - MonitorScanPeriod;

                                        if (monitor.FatalErrorTimeout <= 0)
                                        {
                                            // Clearing the flag ends the while loop only after the
                                            // current pass over all monitors and one more delay.
                                            // The reason for termination is logged and also added
                                            // to TerminationInfo before the gateway state changes.
                                            mMonitorRunning = false;
                                            mRunLog.LogCritical(FormattableString.Invariant($"Queue Monitor: Unable to recover from high load at \"{monitor.GUID}\". Current load: {monitor.Supplier.Count()}. Error limit: {monitor.ErrorLevel}"));
                                            mServicesHandler.TerminationInfo.Add(FormattableString.Invariant($"Queue Monitor: Unable to recover from high load at \"{monitor.GUID}\". Current load: {monitor.Supplier.Count()}. Error limit: {monitor.ErrorLevel}"));

                                            mServicesHandler.State = GatewayState.ErrorTerminate;
                                        } 
                                    }
                                }
                                else
                                {
                                    // Dropping below the error level resets ErrorRaised, so the
                                    // next crossing restarts the countdown from the full timeout.
                                    if (monitor.ErrorRaised)
                                    {
                                        string msg = FormattableString.Invariant($"Queue Monitor: {monitor.GUID} - load recovered from error level {monitor.ErrorLevel}. Termination timer released.");

                                        mRunLog.LogDebug(msg);
                                    }

                                    monitor.ErrorRaised = false;
                                }
                            }
                        }

                        // Blocks the task's pool thread for one scan period between passes, so the
                        // countdown above measures passes rather than exact elapsed time.
                        Task.WaitAll(Task.Delay(MonitorScanPeriod));
                    }

                    mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(StartMonitor)} - monitoring terminating."));
                }
                catch (Exception exception)
                {
                    mRunLog.LogCritical(FormattableString.Invariant($"{nameof(Exception)} occurred in {nameof(QueueService)} Queue Monitor task. Cause: {exception.Message}."));
                    mServicesHandler.TerminationInfo.Add(FormattableString.Invariant($"{nameof(Exception)} occurred in {nameof(QueueService)} Queue Monitor task. Cause: {exception.Message}."));
                    mServicesHandler.State = GatewayState.ErrorTerminate;
                }
            });
        }

        /// <summary>
        /// Create a supplier queue during runtime.
        /// </summary>
        /// <param name="channel">The deployment channel the queue belongs to.</param>
        /// <param name="guid">The unique identifier for the queue.</param>
        /// <param name="capacity">The queue supplier capacity.</param>
        /// <param name="warningLevel">Warning level for queue monitoring.</param>
        /// <param name="errorLevel">Error level for queue monitoring.</param>
        /// <param name="owner">The supplier unique name.</param>
        /// <returns>Returns the unique identifiers of the owner's supplier queues, or a denial message if the queue already exists.</returns>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public IList<string> CreateQueue(string channel, string guid, int capacity, int warningLevel, int errorLevel, string owner)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(QueueService)}.{nameof(this.CreateQueue)}({channel}, {guid}, {owner})"));
            }

            string msg = FormattableString.Invariant($" {nameof(CreateQueue)} - request to create a queue [GUID = {guid} Channel = {channel} Owner = {owner}].");

            mCoreLog.LogDebug(msg);

            // A duplicate GUID on the same channel is refused without an exception. The caller
            // instead gets a one-element list holding the denial text in place of queue GUIDs.
            if (ExistsSupplierQueue(channel, guid))
            {
                string err = string.Format(CultureInfo.InvariantCulture, " {0} -the queue already exists; the request is denied {1}",nameof(CreateQueue), msg);

                mCoreLog.LogCritical(err);
                return new List<string>()
                       {
                           "The queue already exists; the request is denied " + msg,
                       };
            }

            ///////////////////////////////////////////////////////////////////////
            // create the queue

            try
            {
                // Runtime queues are always supplier queues with monitoring on and routing
                // disabled. MonitoredQueue is filled only inside StartMonitor, so a queue created
                // after that call gets no monitor.
                QueueListItem queue = new QueueListItem();

                queue.GUID = guid;
                queue.Channel = channel;
                // The queue name is derived from the GUID, so a GUID of "A1" gives the name
                // "EX_A1".
                queue.Name = "EX_" + guid;
                queue.Type = QueueType.Supplier;
                queue.Capacity = capacity.ToString(CultureInfo.InvariantCulture);
                queue.PeekCount = 0;
                queue.Monitoring = true;
                queue.WarningLevel = warningLevel.ToString(CultureInfo.InvariantCulture);
                queue.ErrorLevel = errorLevel.ToString(CultureInfo.InvariantCulture);
                queue.Owner = owner;
                queue.IsDeploymentQueue = false;
                queue.Routing = RoutingType.Disabled;
                
                QueueList queues;

                // This requires Initialize to have created mQueueList. The channel list is created
                // on first use, the same way as in CreateDeploymentQueues.
                if (!mQueueList.ContainsKey(channel))
                {
                    string info = string.Format(CultureInfo.InvariantCulture, " {0} -create new queue list for channel '{1}'.", nameof(CreateQueue), channel);
                    
                    mCoreLog.LogDebug(info);

                    queues = new QueueList();
                    queues.AddItem(queue.GUID, queue);
                    mQueueList.Add(queue.Channel, queues);
                }
                else
                {
                    queues = mQueueList[channel];
                    queues.AddItem(queue.GUID, queue);
                }
            }
            catch (Exception exception)
            {
                mCoreLog.LogError(exception, FormattableString.Invariant($"Failed to create queue."));
                throw;
            }

            string details = string.Format(CultureInfo.InvariantCulture, " {0} -created queue item {1}.",nameof(CreateQueue), msg);

            mCoreLog.LogDebug(details);

            // The return value lists every queue on the channel owned by this owner, not only the
            // one just created.
            return GetDescriptorSupplierQueue(channel, owner);
        }

        /// <summary>
        /// Indicates whether a supplier queue exists.
        /// </summary>
        /// <param name="channel">The deployment channel the queue belongs to.</param>
        /// <param name="guid">The unique identifier for the queue.</param>
        /// <returns><tt>true</tt> if the specified supplier queue exists, <tt>false</tt> otherwise.</returns>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public bool ExistsSupplierQueue(string channel, string guid)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(QueueService)}.{nameof(this.ExistsSupplierQueue)}({channel}, {guid})"));
            }

            // Only the given channel is searched, so the same GUID on a different channel does not
            // count as existing. An unknown channel returns false.
            if (mQueueList.ContainsKey(channel))
            {
                foreach (KeyValuePair<string, QueueListItem> entry in mQueueList[channel])
                {
                    if (string.Equals(entry.Value.GUID, guid, StringComparison.InvariantCulture))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Retrieves the unique identifiers of the supplier queues.
        /// </summary>
        /// <param name="channel">The deployment channel the queue belongs to.</param>
        /// <param name="owner">The supplier unique name.</param>
        /// <returns>List containing the unique identifiers of the queues.</returns>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public IList<string> GetDescriptorSupplierQueue(string channel, string owner)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(QueueService)}.{nameof(this.GetDescriptorSupplierQueue)}({channel}, {owner})"));
            }

            List<string> descriptors = new List<string>();

            // Owner matching uses an invariant-culture comparison. An unknown channel, or no
            // match, gives an empty list rather than null.
            if (mQueueList.ContainsKey(channel))
            {
                foreach (KeyValuePair<string, QueueListItem> entry in mQueueList[channel])
                {
                    QueueListItem queue = entry.Value;

                    if (string.Equals(queue.Owner, owner, StringComparison.InvariantCulture))
                    {
                        descriptors.Add(queue.GUID);
                    }
                }
            }

            return descriptors;
        }

        /// <summary>
        /// Finds supplier queues.
        /// </summary>
        /// <param name="channel">The deployment channel the queue belongs to.</param>
        /// <param name="owner">The supplier unique name.</param>
        /// <returns>List of supplier type queues.</returns>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public IList<ISupplier> GetSupplierQueue(string channel, string owner)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(QueueService)}.{nameof(this.GetSupplierQueue)}({channel}, {owner})"));
            }

            List<ISupplier> queues = new List<ISupplier>();

            // Uses the same owner filter as GetDescriptorSupplierQueue but returns the queue items
            // themselves, which the monitor uses to read counts.
            if (mQueueList.ContainsKey(channel))
            {
                foreach (KeyValuePair<string, QueueListItem> entry in mQueueList[channel])
                {
                    QueueListItem queue = entry.Value;

                    if (string.Equals(queue.Owner, owner, StringComparison.InvariantCulture))
                    {
                        queues.Add(queue);
                    }
                }
            }

            return queues;
        }

        /// <summary>
        /// Retrieves the unique identifiers of the deposit queues accessible by the specified client.
        /// </summary>
        /// <param name="channel">The deployment channel the queue belongs to.</param>
        /// <param name="client">The unique name of a client.</param>
        /// <returns>List containing the unique identifiers of the queues.</returns>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public IList<string> GetDescriptorDepositQueue(string channel, string client)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(QueueService)}.{nameof(this.GetDescriptorDepositQueue)}({channel}, {client})"));
            }

            List<string> descriptors = new List<string>();

            // A client is listed only if CreateDeploymentQueues added it to the queue's Clients.
            // Queues created with CreateQueue get no clients there.
            if (mQueueList.ContainsKey(channel))
            {
                foreach (KeyValuePair<string, QueueListItem> entry in mQueueList[channel])
                {
                    QueueListItem queue = entry.Value;

                    if (queue.Clients.Contains(client))
                    {
                        descriptors.Add(queue.GUID);
                    }
                }
            }

            return descriptors;
        }

        /// <summary>
        /// Finds deposit queues.
        /// </summary>
        /// <param name="channel">The deployment channel the queue belongs to.</param>
        /// <param name="client">The unique name of a client.</param>
        /// <returns>List of client type queues.</returns>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public IList<IDeposit> GetDepositQueue(string channel, string client)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(QueueService)}.{nameof(this.GetDepositQueue)}({channel}, {client})"));
            }

            List<IDeposit> queues = new List<IDeposit>();

            // Selects the same queues as GetDescriptorDepositQueue, returned as deposit
            // interfaces.
            if (mQueueList.ContainsKey(channel))
            {
                foreach (KeyValuePair<string, QueueListItem> entry in mQueueList[channel])
                {
                    QueueListItem queue = entry.Value;

                    if (queue.Clients.Contains(client))
                    {
                        queues.Add(queue);
                    }
                }
            }

            return queues;
        }

        /// <summary>
        /// Initializes the service.
        /// </summary>
        /// <param name="serviceHandler">Handle registration and provision of services.</param>
        /// <exception cref="ObjectDisposedException">Object has been disposed.</exception>
        public void Initialize(IServicesHandler serviceHandler)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(QueueService)}.{nameof(this.Initialize)}({serviceHandler})"));
            }

            // The handler must be stored before the factory is created, because the factory is
            // constructed with mServicesHandler.
            mServicesHandler = serviceHandler;
            this.CreateAndRegisterFactory();

            //////////////////////////////
            // Create Queue Supply and Consumption List

            mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(Initialize)} creating Queue list."));

            // Calling Initialize again replaces the dictionary, and any queues created earlier are
            // no longer reachable through this service.
            mQueueList = new Dictionary<string, QueueList>();
        }

        /// <summary>
        /// Create and register api implementation factory.
        /// </summary>
        private void CreateAndRegisterFactory()
        {
            mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(this.Initialize)} - CreateAndRegisterFactory."));

            GatewayCoreAbstractApiFactory.UniqueInstance.RegisterApiFactory(ApiFactoryName, new QueueAPIFactory(mServicesHandler));

            mCoreLog.LogDebug(FormattableString.Invariant($"Factory '{ApiFactoryName}' created and registered."));
        }

        /// <summary>
        /// Unregister api implementation factory.
        /// </summary>
        private static void UnregisterAPIFactory()
        {
            GatewayCoreAbstractApiFactory uniqueInstance = GatewayCoreAbstractApiFactory.UniqueInstance;

            try
            {
                // An unregistered factory is skipped. Only GatewayCoreApiNotInitializedException
                // is caught and logged, so Dispose continues past that case.
                if (uniqueInstance.GetApiFactory(ApiFactoryName) == null)
                {
                    return;
                }

                uniqueInstance.UnregisterApiFactory(ApiFactoryName);
                mCoreLog.LogDebug(FormattableString.Invariant($"Factory '{ApiFactoryName}' unregistered."));
            }
            catch (GatewayCoreApiNotInitializedException exception)
            {
                mCoreLog.LogError(exception, FormattableString.Invariant($"Failed to unregister factory '{ApiFactoryName}'."));
            }
        }

        /// <summary>
        /// The mDisposed member variable is used to indicate that Dispose has been
        /// called.
        /// </summary>
        private bool mDisposed = false;

        /// <summary>
        /// Provide an object used for thread synchronization.
        /// </summary>
        private object DisposeLock { get; } = new Object();

        /// <summary>
        /// Gets a value indicating whether this class been disposed.
        /// </summary>
        private bool IsDisposed
        {
            get
            {
                // Dispose reads this property while already holding the same lock. That works
                // because lock is re-entrant on the owning thread.
                lock (DisposeLock)
                {
                    return mDisposed;
                }
            }
        }

        /// <summary>
        /// Standard implementation to clean up unmanaged/managed resource.
        /// Finalization is suppressed once clean up has been
        /// done by this method.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Implement finalizer uses to ensure unmanaged/managed resource are
        /// properly cleaned up.
        /// </summary>
        ~QueueService()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Logic for Dispose() and finalizer.
        /// </summary>
        /// <param name="disposing">Parameter value from Dispose or finalizer method.</param>
        private void Dispose(bool disposing)
        {
            lock (this.DisposeLock)
            {
                // Makes Dispose idempotent: after the first call sets mDisposed, later calls and
                // the finalizer do nothing.
                if (!IsDisposed)
                {
                    // The finalizer passes false and only marks the object disposed. Stopping the
                    // monitor, unregistering the factory and disposing the queue lists happen only
                    // through Dispose().
                    if (disposing)
                    {
                        //
                        // set monitor to be disabled
                        //
                        this.mMonitorRunning = false;

                        /////////////////////////////////////////////////////////
                        // unregister factory

                        UnregisterAPIFactory();

                        /////////////////////////////////////////////////////////
                        // dispose of managed objects

                        if (this.mQueueList != null) // never initialized when the gateway failed to initialize
                        {
                            // Each channel's list is disposed before the dictionary is cleared.
                            // Once cleared, no later lookup can reach the disposed lists.
                            foreach (QueueList queues in mQueueList.Values)
                            {
                                queues.Dispose();
                            }
                        }

                        this.mQueueList?.Clear();

                    }

                    // Set inside the lock, so a concurrent IsDisposed check from a public method
                    // sees either the state before disposal or after it.
                    this.mDisposed = true;
                }
            }
        }
    }
}
