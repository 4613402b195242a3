using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.Api.Queue;
using Mimera.GatewayCore.Api.Router;

namespace Mimera.GatewayCore.PDC.Router
{
    /// <summary>
    /// Router ticket class implements IGatewayCoreRouterTicket interface methods and
    /// properties and performance run functionality.
    /// </summary>
	public class RouterTicket : IGatewayCoreRouterTicket, IGatewayCorePerformance, IDisposable
	{
        /// <summary>
        /// Gets or sets interface of the services handler.
        /// </summary>
        internal IServicesHandler ServiceHandler { get; set; }

        /// <summary>
        /// Lock guarding the handling of unmanaged consumers.
        /// </summary>
        internal readonly object UnmanagedConsumerLock = new object();

        /// <summary>
        /// Semaphore used to hold back unmanaged consumers.
        /// </summary>
        internal Semaphore UnmanagedConsumerSemaphore;
        /// <summary>
        /// Milliseconds; each unmanaged-consumer wait lasts up to 5 seconds.
        /// </summary>
        internal const int UnmanagedConsumerTimeout = 5000;

        /// <summary>
        /// Gets or sets message map.
        /// </summary>
        internal IDictionary<string, IList<string>> MessageMap { get; set; }

        /// <summary>
        /// Gets or sets deposit map.
        /// </summary>
        internal IDictionary<string, IList<IDeposit>> DepositMap { get; set; }

        /// <summary>
        /// Gets or sets supplier map.
        /// </summary>
        internal IDictionary<string, IList<ISupplier>> SupplierMap { get; set; }

        /// <summary>
        /// Gets or sets timestamp service.
        /// </summary>
        internal Stopwatch TimestampService { get; set; }
        /// <summary>
        /// Defines receive indefinitive timeout
        /// </summary>
        internal const uint RecvTimeout = uint.MaxValue;

        /// <summary>
        /// Gets performance run service.
        /// </summary>
        internal RouterPerformance RouterPerformance { get; set; }

        /// <summary>
        /// Lock guarding the disposal state.
        /// </summary>
        protected object DisposeLock { get; } = new object();

        // Backing field for the disposal state.
        private bool mDisposed;

        /// <summary>
        /// Gets or sets owner.
        /// </summary>
        public string Owner { get; internal set; }

        /// <summary>
        /// This is a supported message.
        /// </summary>
		public RoutingType SupportedMessageRouting(string identifier, string channel)
		{
		    // The identifier must map to this channel. Then a supplier alone gives LoopbackRoute,
		    // a deposit alone ForwardRoute, both give BothRoutes, and neither gives
		    // NotSupportedRoute.
		    if (MessageMap == null || 
                MessageMap.Count == 0 || 
                !MessageMap.ContainsKey(identifier))
			{
		        return RoutingType.NotSupportedRoute;
		    }

		    if (!MessageMap[identifier].Contains(channel))
		    {
		        return RoutingType.NotSupportedRoute;
            }
            var returnType = SupplierMap.ContainsKey(channel) ? RoutingType.LoopbackRoute : 
                                                                 RoutingType.NotSupportedRoute;

		    returnType = DepositMap.ContainsKey(channel) ? returnType.Equals(RoutingType.LoopbackRoute) ?
                                                               RoutingType.BothRoutes : 
                                                               RoutingType.ForwardRoute :
                                                               returnType;
            return returnType;
		}

        /// <summary>
        /// Posts message.
        /// </summary>
		public GatewayCoreRetCode PostMessage(object message)
		{
			try
			{
                var messageType = message as IGatewayCoreMessage;
                if (messageType == null)
				{
					return GatewayCoreRetCode.QueueBadMessage;
				}

                // Rejected before anything is stamped or queued when none of the message's
                // channels has a deposit.
                if (MessageMap == null || 
                    !MessageMap.ContainsKey(messageType.GatewayCoreMessageIdentifier) ||
                    DepositMap == null ||
                    !MessageMap[messageType.GatewayCoreMessageIdentifier].Any(DepositMap.ContainsKey))
                {
                    return GatewayCoreRetCode.MapUnknownMessageIdentifier;
                }

				// Source and sent tick are set before queuing so every receiver sees them; the
				// sent tick comes from the Stopwatch shared by all tickets.
				messageType.GatewayCoreMessageSource = Owner;
                messageType.GatewayCoreMessageSent = TimestampService.ElapsedTicks;
				foreach (var channel in MessageMap[messageType.GatewayCoreMessageIdentifier])
				{
					if (DepositMap == null || 
                        !DepositMap.ContainsKey(channel))
					{
						continue;
					}

					foreach (var deposit in DepositMap[channel])
					{
						// Each deposit on each mapped channel receives the same object reference.
						deposit.PutToQueue(message);
					}
				}

				// success
				return GatewayCoreRetCode.NoError;
			}
			catch (Exception ex)
			{
			    // Any failure marks the whole gateway as fatally failed, yet returns
			    // MapUnknownMessageIdentifier to the caller.
			    ServiceHandler.TerminationInfo.Add(FormattableString.Invariant(
                    $"Fatal error occurred in method {nameof(PostMessage)}() at {nameof(RouterTicket)} for {Owner}.  Cause: {ex.Message}."));
			    ServiceHandler.State = GatewayState.FatalErrorOccurred;
			    return GatewayCoreRetCode.MapUnknownMessageIdentifier;
			}
		}


        /// <summary>
        /// Receives message from the Router.
        /// </summary>
		public GatewayCoreRetCode ReceiveMessage(string channel, ref object message)
		{
			try
			{
				if (SupplierMap == null ||
				!SupplierMap.ContainsKey(channel))
				{
                    // An unmapped channel holds the caller for up to UnmanagedConsumerTimeout
                    // before reporting a disconnect, so a consumer that retries at once does not
                    // spin.
                    HandleUnmanagedConsumer();
                    return GatewayCoreRetCode.ConsumerDisconnected;
				}

			    if (SupplierMap[channel].Count == 0)
			    {
                    HandleUnmanagedConsumer();
			        return GatewayCoreRetCode.ConsumerDisconnected;
			    }

                // Only the first supplier is read, even if the map lists several.
                var supplier = SupplierMap[channel][0];
			    if (supplier.IsClosed)
			    {
			        return GatewayCoreRetCode.QueueClosed;
			    }

                message = supplier.GetFromQueue();
                if (message == null)
				{
					return GatewayCoreRetCode.QueueEmpty;
				}

				// Update or attach timestamps and messageId to GatewayCoreMessage
				var messageType = message as IGatewayCoreMessage;
				if (messageType == null)
				{
					return GatewayCoreRetCode.QueueBadMessage;
				}

                if (MessageMap == null || 
                    !MessageMap.ContainsKey(messageType.GatewayCoreMessageIdentifier))
				{
					return GatewayCoreRetCode.MapUnknownMessageIdentifier;
				}

				// Stamped only for accepted messages; RouterPerformance measures from the first
				// sent tick to the latest received tick in a window.
				messageType.GatewayCoreMessageReceived = TimestampService.ElapsedTicks;

                // Attach Consumer Performance Run Timestamp
			    if (supplier.IsPerformanceRunEnabled)
			    {
			        // Null until InitializePerformanceRun and again after StopPerformanceRun; in
			        // those periods messages are not counted.
			        RouterPerformance?.AttachMessage(messageType);
			    }

			    // success
				return GatewayCoreRetCode.NoError;
			}
            catch (ObjectDisposedException)
            {
                // Anything found disposed inside the try ends as a disconnect rather than a fatal
                // gateway state.
                return GatewayCoreRetCode.ConsumerDisconnected;
            }
			catch (Exception ex)
			{
			    ServiceHandler.TerminationInfo.Add(FormattableString.Invariant(
			        $"Fatal error occurred in method {nameof(ReceiveMessage)}(channel={channel}) at {nameof(RouterTicket)} for {Owner}.  Cause: {ex.Message}."));
                ServiceHandler.State = GatewayState.FatalErrorOccurred;
				// Other failures mark the gateway fatal and return QueueEmpty.
				return GatewayCoreRetCode.QueueEmpty;
			}
		}

        /// <summary>
        /// Receives message from the Router/QueueAPI with periodic polling.  
        /// When timeout is set to zero polls the queue to see if any data has immediately available 
        /// or would block.  A non-zero timeout causes a blocking call that returns when there's data 
        /// ready at the queue or when there is a Timeout in milliseconds.
        /// 
        /// Defined: RecvTimeout as in uint.Max value ~ 40-ish days.
        /// 
        /// Returns a timeout code when the queue hands back RecvTimeout instead of a message.
        /// </summary>
		public GatewayCoreRetCode ReceiveMessage(string channel, int timeout, ref object message)
		{
			try
			{
			    if (SupplierMap == null ||
			        !SupplierMap.Keys.Contains(channel))
			    {
                    HandleUnmanagedConsumer();
                    return GatewayCoreRetCode.ConsumerDisconnected;
			    }

                if (SupplierMap[channel].Count == 0)
                {
                    HandleUnmanagedConsumer();
                    return GatewayCoreRetCode.ConsumerDisconnected;
                }

                var supplier = SupplierMap[channel][0];
                if (supplier.IsClosed)
                {
                    return GatewayCoreRetCode.QueueClosed;
                }

                message = supplier.GetFromQueue(timeout);
                if (message == null)
				{
					return GatewayCoreRetCode.QueueEmpty;
				}

				// Update or attach timestamps and messageId to GatewayCoreMessage
				var messageType = message as IGatewayCoreMessage;
				// A non-message object may be the RecvTimeout sentinel. A boxed value matches it
				// only if it is a uint equal to uint.MaxValue, so an int -1 counts as a bad
				// message.
				if (messageType == null)
				{
                    // is recv timed out
				    return message.Equals(RecvTimeout) ? GatewayCoreRetCode.QueueTimeout : 
                                                         GatewayCoreRetCode.QueueBadMessage;
				}

                if (MessageMap == null || 
                    !MessageMap.Keys.Contains(messageType.GatewayCoreMessageIdentifier))
				{
					return GatewayCoreRetCode.MapUnknownMessageIdentifier;
				}

				messageType.GatewayCoreMessageReceived = TimestampService.ElapsedTicks;

			    // Attach Consumer Performance Run Timestamp
			    if (supplier.IsPerformanceRunEnabled)
			    {
			        RouterPerformance?.AttachMessage(messageType);
			    }

                // success
				return GatewayCoreRetCode.NoError;
			}
            catch (ObjectDisposedException)
            {
                return GatewayCoreRetCode.ConsumerDisconnected;
            }
			catch (Exception ex)
			{
			    ServiceHandler.TerminationInfo.Add(FormattableString.Invariant(
			        $"Fatal error occurred in method {nameof(ReceiveMessage)}(channel={channel}) at {nameof(RouterTicket)} for {Owner}.  Cause: {ex.Message}."));
			    ServiceHandler.State = GatewayState.FatalErrorOccurred;
				return GatewayCoreRetCode.QueueEmpty;
			}
		}

	    internal void HandleUnmanagedConsumer()
	    {
		    // The lock lets only one consumer wait at a time; three consumers on unmapped channels
		    // can make the last return after up to 15 seconds.
		    lock (UnmanagedConsumerLock)
		    {
                UnmanagedConsumerSemaphore.WaitOne(UnmanagedConsumerTimeout);
            }
        }

        /// <summary>
        /// interface to enable performance configuration for this routing ticket
        /// </summary>
        public bool IsConfiguredPerformanceRun { get; set; }

        /// <summary>
        /// interface to get number of run data points for this instance of the performance run
        /// </summary>
        public int NumberOfPerformanceRunPoints { get; set; }


        /// <summary>
        /// Initializes performance run.
        /// </summary>
		public void InitializePerformanceRun(
		    System.IO.MemoryMappedFiles.MemoryMappedFile mappedFile, 
		    long offset, 
		    long size, 
		    System.IO.MemoryMappedFiles.MemoryMappedFileAccess access)
		{
		    RouterPerformance = new RouterPerformance();
		    if (RouterPerformance == null)
		    {
		        return;
		    }
            // The flags are copied at this point, so they must be set on the ticket first; later
            // changes do not reach the run.
            RouterPerformance.IsConfiguredPerformanceRun = IsConfiguredPerformanceRun; 
            RouterPerformance.NumberOfPerformanceRunPoints = NumberOfPerformanceRunPoints;
		    RouterPerformance.InitializePerformanceRun(mappedFile, offset, size, access);
		}

        /// <summary>
        /// Starts performance run.
        /// </summary>
		public void StartPerformanceRun(ISupplier queue)
		{
		    RouterPerformance?.StartPerformanceRun(queue);
		}

        /// <summary>
        /// Stops performance run.
        /// </summary>
		public void StopPerformanceRun()
		{
		    if (RouterPerformance == null)
		    {
		        return;
		    }

		    // Stop and dispose wait for the worker to finish. Clearing the reference means a new
		    // run needs InitializePerformanceRun again.
		    RouterPerformance?.StopPerformanceRun();
		    RouterPerformance?.Dispose();
		    RouterPerformance = null;
		}

        /// <summary>
        /// Gets disposal state for the class.
        /// </summary>
        protected bool IsDisposed
        {
            get
            {
                lock(DisposeLock)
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
        ~RouterTicket()
        {
            // A common helper method to dipose managed and, potentionally unmanaged resources.
            Dispose(disposing: false);
        }

        /// <summary>
        /// A common method for releasing managed and, potentially unmanaged, resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Make sure the object is not already disposed.
            lock (DisposeLock)
            {
                if (IsDisposed == false)
                {
                    if (disposing == true)
                    {
                        // Release managed resources.
                        RouterPerformance?.Dispose();
                    }

                    mDisposed = true;
                }
            }
        }
    }
}
