using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.Queue;
using Mimera.GatewayCore.Api.Router;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using Microsoft.Extensions.Logging;
using Mimera.GatewayCore.PDC.Reports;
using Mimera.GatewayCore.PDC.Queue;
using Mimera.GatewayCore.PDC.Configuration;
using static System.FormattableString;

namespace Mimera.GatewayCore.PDC.Router
{
	/// <summary>
	/// Service contains the routing tables and instantiations of router tickets.
	/// </summary>
	public sealed class RouterService: IRouterService
	{
		private static readonly ILogger mCoreLog = GatewayLogger.Logger.CreateCoreLogger(typeof(RouterService));
		private IServicesHandler mServiceshandler;
		private const string ApiFactoryName = "RouterServiceAPIFactory";
		private bool mDisposed = false;

		/// <summary>
		/// Property gets the list of all routable items.
		/// </summary>
		/// <returns>IList. List of IDeploymentItems.</returns>
		///
		public IList<IDeploymentItem> RoutableItems {get; private set;}

		/// <summary>
		/// Property gets a list of supplier queues.
		/// </summary>
		/// <param>None.</param>
		///
		private IList<IDeploymentQueue> SupplierQueues {get; set;}

		/// <summary>
		/// Property gets a list of deposit queues.
		/// </summary>
		/// <param>None.</param>
		///
		private IList<IDeploymentQueue> DepositQueues {get; set;}

		/// <summary>
		/// Property gets all routing tickets. One ticket per client.
		/// </summary>
		/// <param>None.</param>
		///
		private IDictionary<string, RouterTicket> RouterTickets {get; set; }

		/// <summary>
		/// One Stopwatch is shared by every ticket, so sent and received ticks stamped by different
		/// clients come from the same clock and can be subtracted.
		/// </summary>
		private Stopwatch Timestamp { get; set; }


		/// <summary>
		/// Property to get factory name.
		/// </summary>
		public string FactoryName
		{
			get
			{
				return ApiFactoryName;
			}
		}

		/// <summary>
		/// Method creates all unmanaged routing tickets for each queue's client.
		/// </summary>
		/// <param name="none">No input parameters.</param>
		///
		public void CreateRouterTickets()
		{
			// Must run after Initialize and only once; each failure is logged and raised as a
			// notification rather than thrown.
			const string MethodName = nameof(CreateRouterTickets);
			if (IsDisposed)
			{
				throw new ObjectDisposedException(Invariant($"{nameof(RouterService)}.{MethodName}()"));
			}
			string msg;

			// Null until Initialize has created the dictionary.
			if (RouterTickets == null)
			{
				msg = Invariant($"{nameof(RouterService)} - Unable to create router tickets.");
				mCoreLog.LogError(msg);
				mServiceshandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Critical, Invariant($"\"Routing failed\""), Invariant($"{msg}"));
				return;

			}

			// A second run would hit duplicate keys in RouterTickets.Add, so existing tickets
			// block it.
			if (RouterTickets.Count > 0)
			{
				msg = Invariant($"{nameof(RouterService)} - Router tickets already exist.");
				mCoreLog.LogError(msg);
				mServiceshandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Critical, Invariant($"\"Routing failed\""), Invariant($"{msg}"));
				return;

			}

			if (!IsQueueRoutingRequired())
			{
				msg = Invariant($"{nameof(RouterService)} - Routing is not configured; no router tickets created.");
				mCoreLog.LogWarning(msg);
				mServiceshandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Warning, Invariant($"\"Routing disabled\""), Invariant($"{msg}"));
				return;
			}

			RoutableItems = GetRoutableItems();
			if (RoutableItems == null)
			{
				msg = Invariant($"{nameof(RouterService)} - Unable to create router tickets; no adapters/components exist.");
				mCoreLog.LogWarning(msg);
				mServiceshandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Warning, Invariant($"\"Routing not enabled\""), Invariant($"{msg}"));
				return;
			}

			// The deployment queue lists are only needed while the maps are built and are cleared
			// after the loop.
			SupplierQueues = GetSupplierQueues();
			DepositQueues = GetDepositQueues();
			Timestamp = Stopwatch.StartNew();

			foreach (IDeploymentItem routableItem in RoutableItems)
			{
				RouterTicket routerTicket = GetClientTicket(routableItem.GUID);
				AttachMessageMap(ref routerTicket);
				AttachDepositMap(routerTicket.Owner, ref routerTicket);
				AttachSupplierMap(routerTicket.Owner, ref routerTicket);
				mCoreLog.LogDebug(Invariant($"CreateRouterTicket - Created router ticket for '{routerTicket.Owner}'."));
				// Keyed by the item's GUID; two items with the same GUID make Add throw.
				RouterTickets.Add(routerTicket.Owner, routerTicket);
			}

			SupplierQueues.Clear();
			DepositQueues.Clear();

			return;
		}

		/// <summary>
		/// Method for getting a specific router ticket.
		/// </summary>
		/// <param name="client">String; Client identifier.</param>
		///
		public IGatewayCoreRouterTicket GetRouterTicket(string client)
		{
			const string MethodName = nameof(GetRouterTicket);
			if (IsDisposed)
			{
				throw new ObjectDisposedException(Invariant($"{nameof(RouterService)}.{MethodName}()"));
			}

			RouterTicket routerTicket = null;
			string msg;

			// An unknown client gets null along with a warning notification, so callers must check
			// the result.
			if (RouterTickets.Keys.Contains(client))
			{
				routerTicket = RouterTickets[client];
				mCoreLog.LogDebug(Invariant($"GetRouterTicket - router ticket supplied for '{client}'."));
			}
			else
			{
				msg = Invariant($"{nameof(RouterService)} - No router ticket defined for {client}.");
				mCoreLog.LogError(msg);
				mServiceshandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Warning, Invariant($"\"Routing failed\""), Invariant($"{msg}"));
			}
			return routerTicket;
		}

		/// <summary>
		/// Method checks configuration manager to check if queues exist.
		/// </summary>
		/// <returns>Boolean; TRUE: Queue routing enabled.</returns>
		///
		private bool IsQueueRoutingRequired()
		{
			return mServiceshandler != null && mServiceshandler.GetService<IQueueService>().IsQueueRoutingRequired();
		}

		/// <summary>
		/// Method gets all routable items; adapters, fluid components etc.
		///
		/// </summary>
		/// <returns>String[]: List of routable item names.</returns>
		///
		private IList<IDeploymentItem> GetRoutableItems()
		{
			// Null when there is no service handler or deployment utility; CreateRouterTickets
			// takes null as no routable items.
			return mServiceshandler?.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetValidDeploymentItems();
		}

		/// <summary>
		/// Method gets list of all deposit queues.
		///
		/// </summary>
		/// <returns>String[]: List of deposit queue names.</returns>
		///
		private IList<IDeploymentQueue> GetDepositQueues()
		{
			return mServiceshandler?.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetDepositQueues();
		}

		/// <summary>
		/// Method gets list of all supplier queues.
		/// </summary>
		/// <returns>String[]: List of supplier queue names.</returns>
		///
		private IList<IDeploymentQueue> GetSupplierQueues()
		{
			return mServiceshandler?.GetService<IConfigurationManagerService>().GatewayDeploymentUtility?.GetSupplierQueues();
		}

		/// <summary>
		/// Method to get deposit queue, if any, for a given channel and client.
		/// </summary>
		/// <param name="channel">String; Name of channel for which deposit queue is getting sough.</param>
		///
		/// <param name="client">String; Name of client for which deposit queue is getting sough.</param>
		///
		private IList<IDeposit> GetDeposits(string channel, string client)
		{
			return mServiceshandler?.GetService<IQueueService>().GetDepositQueue(channel, client);
		}

		/// <summary>
		/// Method to get supply queue, if any, for a given channel and client.
		/// </summary>
		/// <param name="channel">String; Name of channel for which supply queue is getting sough.</param>
		///
		/// <param name="client">String; Name of client for which supply queue is getting sough.</param>
		///
		private IList<ISupplier> GetSuppliers(string channel, string client)
		{
			return mServiceshandler?.GetService<IQueueService>().GetSupplierQueue(channel, client);
		}

		/// <summary>
		/// Method gets a client's instance of IRouterTicket.
		/// </summary>
		/// <returns>RouterTicket; instance routing ticket.</returns>
		///
		private RouterTicket GetClientTicket(string client)
		{
			// The semaphore starts at zero, so HandleUnmanagedConsumer waits the full timeout
			// unless something releases it.
			return new RouterTicket()
			{
				Owner = client, ServiceHandler = mServiceshandler, MessageMap = new Dictionary<string, IList<string>>(),
				DepositMap = new Dictionary<string, IList<IDeposit>>(),
				SupplierMap = new Dictionary<string, IList<ISupplier>>(),
				TimestampService = Timestamp,
				UnmanagedConsumerSemaphore = new Semaphore(0, int.MaxValue)
			};
		}

		/// <summary>
		/// Method gets all message identifiers from all supplier queues.
		/// </summary>
		/// <returns>IList(string): List of message identifiers.</returns>
		///
		private IList<string> GetMessageIdentifiers()
		{
			List<string> messages = new List<string>();

			if (SupplierQueues != null && SupplierQueues.Count > 0)
			{
				foreach (IDeploymentQueue supplierQueue in SupplierQueues)
				{
					if (supplierQueue.RoutedMessages != null)
					{
						// Keeps each identifier once in first-seen order; queues listing x, y and
						// y, z give x, y, z.
						messages.AddRange(supplierQueue.RoutedMessages.Where(p2 => messages.All(p1 => p1 != p2)));
					}
				}
			}
			return messages;
		}

		/// <summary>
		/// Method builds message map between a channel and supplier queue(s). Many channels can
		/// be bound to a given supplier queue.
		/// </summary>
		/// <param name="routerTicket">RouterTicket; container to manage routing.</param>
		///
		private void AttachMessageMap(ref RouterTicket routerTicket)
		{
			IList<string> routedMessages = GetMessageIdentifiers();
			if (SupplierQueues == null)
			{
				return;
			}

			foreach (var msg in routedMessages)
			{
				// The map does not depend on the client, so every ticket gets the same one. Queues
				// without a channel are skipped, leaving their messages unmapped.
				List<IDeploymentQueue> queues = SupplierQueues.Where(x => x.RoutedMessages != null && x.RoutedMessages.Contains(msg)).ToList();
				List<string> channels = new List<string>();
				foreach (IDeploymentQueue queue in queues)
				{
					if (!string.IsNullOrEmpty(queue.Channel) && !channels.Contains(queue.Channel))
					{
						channels.Add(queue.Channel);
						// Logged only while building the first ticket, as later tickets repeat the
						// same bindings.
						if (RouterTickets.Count == 0)
							mCoreLog.LogDebug(Invariant($"[RouterMessageMap ] - \"{msg}\" bound to Channel: \"{queue.Channel}\" Queue: \"{queue.Name}\" "));
					}
				}
				if (channels.Count > 0)
				{
					routerTicket.MessageMap.Add(msg, channels);
				}
			}

			// A message on several channels is allowed; PostMessage sends it to each of those
			// channels that has a deposit.
			foreach (var map in routerTicket.MessageMap)
			{
				if (map.Value.Count > 1)
				{
					mCoreLog.LogWarning(Invariant($"[RouterMessageMap ] - Message \"{map.Key}\" bound to multiple channels detected!"));
				}
			}
		}

		/// <summary>
		/// Method builds a map between supplier queue and list of associated deposit queues (hosts).
		/// </summary>
		/// <param name="client">String; Client identifier.</param>
		///
		/// <param name="routerTicket">RouterTicket; container to manage routing.</param>
		///
		private void AttachDepositMap(string client, ref RouterTicket routerTicket)
		{
			if (DepositQueues != null)
			{
				// Only this client's deposit queues marked for routing, grouped so each channel is
				// looked up once.
				List<IGrouping<string, IDeploymentQueue>> queues = DepositQueues.Where(x => x.Owner == client && x.Routing)
					.GroupBy(x => x.Channel).ToList();
				foreach (IGrouping<string, IDeploymentQueue> queue in queues)
				{
					IList<IDeposit> deposits = GetDeposits(queue.Key, routerTicket.Owner);
					if (deposits != null)
					{
						List<IDeposit> mailBoxes = new List<IDeposit>();
						foreach (IDeposit deposit in deposits)
						{
							// Only Downlink or UplinkAndDownlink deposits can receive posts; a
							// channel with none gets no DepositMap entry and so no forward route.
							if (!deposit.Routing.Equals(RoutingType.UplinkAndDownlink) &&
								!deposit.Routing.Equals(RoutingType.Downlink))
							{
								continue;
							}
							mailBoxes.Add(deposit);
							mCoreLog.LogDebug(Invariant($"[RouterTicket \"{routerTicket.Owner}\"] - messages on Channel \"{deposit.Channel}\" bound to DepositQueue \"{deposit.Name}\" "));
						}

						if (mailBoxes.Count > 0)
						{
							routerTicket.DepositMap.Add(queue.Key, mailBoxes);
						}
					}
				}
			}
			return;
		}

		/// <summary>
		/// Method builds a map between supply queue and list of associated supplier queues (hosts).
		/// </summary>
		/// <param name="client">String; Client identifier.</param>
		///
		/// <param name="routerTicket">RouterTicket; container to manage routing.</param>
		///
		private void AttachSupplierMap(string client, ref RouterTicket routerTicket)
		{
			if (SupplierQueues != null)
			{
				List<IDeploymentQueue> queues = SupplierQueues.Where(x => x.Owner == client && x.Routing).ToList();
				foreach (IDeploymentQueue queue in queues)
				{
					IList<ISupplier> suppliers = GetSuppliers(queue.Channel, routerTicket.Owner);
					if (suppliers != null)
					{
						// Reported as critical but still mapped; ReceiveMessage only reads the
						// first supplier of a channel.
						if (suppliers.Count > 1)
						{
							// An adapter/component can only have one supplier queue.  Probably an issue with the configuration.
							string msg = Invariant($"{nameof(RouterService)} - Multiple suppliers on the '{queue.Channel}' channel detected for client '{routerTicket.Owner}'.");
							mCoreLog.LogError(msg);
							mServiceshandler.GetService<IReportService>().RaiseNotification(GatewayNotification.Critical, Invariant($"\"Routing failed\""), Invariant($"{msg}"));
						}

						List<ISupplier> supplyPorts = new List<ISupplier>();
						foreach (ISupplier supplier in suppliers)
						{
							// Same routing filter as for deposits. A channel left with no
							// suppliers gets no SupplierMap entry, and receiving on it then goes
							// through HandleUnmanagedConsumer.
							if (!supplier.Routing.Equals(RoutingType.UplinkAndDownlink) &&  !supplier.Routing.Equals(RoutingType.Downlink))
							{
								continue;
							}
							supplyPorts.Add(supplier);
							mCoreLog.LogDebug(Invariant($"[RouterTicket \"{routerTicket.Owner}\"] - messages on Channel \"{supplier.Channel}\": bound to SupplierQueue \"{supplier.Name}\" "));
						}

						if (supplyPorts.Count > 0)
						{
							routerTicket.SupplierMap.Add(queue.Channel, supplyPorts);
						}
					}
				}
			}
			return;
		}


		#region Gateway Subsystem and Factories Initialization Methods

		/// <summary>
		/// Initialize this service.
		/// </summary>
		/// <param name="serviceHandler">Reference to the service handler that has all services created up until this point.</param>
		///
		public void Initialize(IServicesHandler serviceHandler)
		{
			const string MethodName = nameof(Initialize);
			if (IsDisposed)
			{
				throw new ObjectDisposedException(Invariant($"{nameof(RouterService)}.{MethodName}({serviceHandler})"));
			}

			//	Initialize services.
			mServiceshandler = serviceHandler;
			// The factory is registered before the ticket dictionary exists; CreateRouterTickets
			// refuses to run until RouterTickets is set here.
			CreateAndRegisterFactory();
			RouterTickets = new Dictionary<string, RouterTicket>();

		}

		/// <summary>
		/// This method creates and registers for the Router Service api factory.
		/// </summary>
		private void CreateAndRegisterFactory()
		{
			mCoreLog.LogDebug(Invariant($"{nameof(Initialize)} - Create and register factory."));
			GatewayCoreAbstractApiFactory.UniqueInstance.RegisterApiFactory(ApiFactoryName, new RouterServiceApiFactory(mServiceshandler));
			mCoreLog.LogDebug(Invariant($"Factory '{ApiFactoryName}' created and registered."));
		}

		/// <summary>
		/// Unregister the APIs necessary for this subsystem
		/// </summary>
		private static void UnregisterAPIFactory()
		{
			GatewayCoreAbstractApiFactory abstractApiFactory = GatewayCoreAbstractApiFactory.UniqueInstance;
			// A registry that is not initialized is logged, not thrown, so Dispose still
			// completes.
			try
			{
				// Return without throwing exceptions if this factory is not registered.
				if (abstractApiFactory.GetApiFactory(ApiFactoryName) == null)
				{
					return;
				}

				abstractApiFactory.UnregisterApiFactory(ApiFactoryName);
				mCoreLog.LogDebug(Invariant($"Factory '{ApiFactoryName}' unregistered."));
			}
			catch (GatewayCoreApiNotInitializedException e)
			{
				mCoreLog.LogError(e, Invariant($"Failed to unregister factory '{ApiFactoryName}'."));
			}
		}

		#endregion

		#region Disposal
		
#pragma warning disable CA1063, CA1816		
		private object DisposeLock { get; } = new object();

		~RouterService()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private bool IsDisposed
		{
			get
			{
				lock (DisposeLock)
				{
					return mDisposed;
				}
			}
		}

		private void Dispose(bool disposing)
		{
			lock (DisposeLock)
			{
				// Monitor locks are re-entrant, so IsDisposed can take DisposeLock again here.
				if (!IsDisposed)
				{
					// The finalizer path only sets the flag; the factory and tickets are released
					// only on an explicit Dispose.
					if (disposing)
					{
						UnregisterAPIFactory();
						RouterTickets?.Clear();
						RouterTickets = null;
					}

					mDisposed = true;
				}
			}
		}
#pragma warning restore CA1063, CA1816

		#endregion
	}
}
