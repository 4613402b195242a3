#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.Api.PersistentStorage;
using Mimera.GatewayCore.PDC.Client;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.DataSource;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCore.PDC.Persistent;
using Microsoft.Extensions.Logging;

using GatewayCoreAbstractApi = Mimera.GatewayCore.GatewayCoreAbstractApi;
using GatewayCoreLogger = Mimera.GatewayCore.GatewayLogger;

#endregion

namespace Mimera.GatewayCore.PDC.Admin
{
	/// <summary>AdminAdapterService.</summary>
	public class AdminAdapterService : AdapterService, IAdminAdapterService
	{
		/// <summary>The ILogger for run-time logging.</summary>
		private static readonly ILogger mRunLog = GatewayCoreLogger.Logger.CreateRunLogger(typeof(AdminAdapterService));

		/// <summary>The ILogger for core logging.</summary>
		private static readonly ILogger mCoreLog = GatewayCoreLogger.Logger.CreateCoreLogger(typeof(AdminAdapterService));

		/// <summary>The <see cref="IServicesHandler"/> that manages <see cref="AdminAdapterService"/></summary>
		private IServicesHandler mServicesHandler;

		/// <summary>The <see cref="AdapterManager{TAdapterType}"/> of <see cref="IAdminAdapter"/>.</summary>
		private AdapterManager<IAdminAdapter> mAdapterManager;

		/// <summary>The name to be used in <see cref="GatewayCoreAbstractApi.GatewayCoreAbstractApiFactory.RegisterApiFactory(string, GatewayCoreAbstractApi.IGatewayCoreApiFactory)"/> and
		/// <see cref="GatewayCoreAbstractApi.GatewayCoreAbstractApiFactory.UnregisterApiFactory(string)"/>.</summary>
		private const string ApiFactoryName = "GatewayAdminAPIFactory";

		/// <summary>Initializes a new instance of the AdminAdapterService class</summary>
		public AdminAdapterService() : base(mCoreLog) { }

		/// <summary>Initializes this instance of <see cref="IService"/> with the <paramref name="serviceHandler"/>.</summary>
		/// <param name="serviceHandler">The <see cref="IServicesHandler"/> for this instance.</param>
		public void Initialize(IServicesHandler serviceHandler)
		{
			// The disposed check sits outside the try, so ObjectDisposedException is not wrapped
			// and adds no termination info.
			if (IsDisposed)
			{
				throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(AdminAdapterService)}.{nameof(Initialize)}({serviceHandler})"));
			}

			try
			{
				// This must be assigned before CreateAndRegisterfactory, because AdminAPIFactory
				// is constructed with mServicesHandler.
				mServicesHandler = serviceHandler;

				// The factory is registered before any adapter is loaded, and the instance
				// returned here is passed to LoadAdapters.
				var gatewayCoreApiFactory = CreateAndRegisterfactory();

				mAdapterManager = new AdapterManager<IAdminAdapter>(mCoreLog, mRunLog, serviceHandler);
				if (mAdapterManager == null)
				{
					throw new GatewayServiceException(FormattableString.Invariant($"Failed to create AdapterManager in method {nameof(Initialize)}."), mCoreLog, LogLevel.Critical);
				}

				// Load all administrator adapters of the configuration file
				mAdapterManager.LoadAdapters(GatewayItem.AdminAdapter, gatewayCoreApiFactory);
			}
			catch (Exception e)
			{
				// The handler may still be null if the failure came before assignment, hence the
				// null-conditional. A factory already registered stays registered until Dispose.
				mServicesHandler?.TerminationInfo.Add(FormattableString.Invariant($"Fatal error occurred loading {GatewayItem.AdminAdapter} in {nameof(AdminAdapterService)}: {e.Message}"));
				throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(Initialize)}."), mCoreLog, LogLevel.Critical, e);
			}
		}

		/// <summary>Creates and registers <see cref="AdminAPIFactory"/> with <see cref="ApiFactoryName"/>.</summary>
		/// <returns>The <see cref="GatewayCoreAbstractApi.IGatewayCoreApiFactory"/> of <see cref="AdminAPIFactory"/>.</returns>
		private GatewayCoreAbstractApi.IGatewayCoreApiFactory CreateAndRegisterfactory()
		{
			try
			{
				var coreAbstractApiFactory = GatewayCoreAbstractApi.GatewayCoreAbstractApiFactory.UniqueInstance;

				coreAbstractApiFactory.RegisterApiFactory(ApiFactoryName, new AdminAPIFactory(mServicesHandler));
				mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(CreateAndRegisterfactory)}(): Factory \"{ApiFactoryName}\" created and registered."));

				// The factory is returned as looked up from the registry under ApiFactoryName, not
				// as the new instance.
				return coreAbstractApiFactory.GetApiFactory(ApiFactoryName);
			}
			catch (Exception e)
			{
				mCoreLog?.LogCritical(e, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(CreateAndRegisterfactory)}."));
				throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(CreateAndRegisterfactory)}."), mCoreLog, LogLevel.Critical, e);
			}
		}

		/// <summary>Unregisters <see cref="AdminAPIFactory"/> with <see cref="ApiFactoryName"/>.</summary>
		private static void UnregisterAPIFactory()
		{
			try
			{
				var coreAbstractApiFactory = GatewayCoreAbstractApi.GatewayCoreAbstractApiFactory.UniqueInstance;

				if (coreAbstractApiFactory.GetApiFactory(ApiFactoryName) == null)
				{
					return;
				}

				coreAbstractApiFactory.UnregisterApiFactory(ApiFactoryName);
				mCoreLog.LogDebug(FormattableString.Invariant($"{nameof(UnregisterAPIFactory)}(): Factory \"{ApiFactoryName}\" unregistered."));
			}
			catch (GatewayCoreAbstractApi.GatewayCoreApiNotInitializedException gatewayCoreApiNotInitializedException)
			{
				mCoreLog?.LogError(gatewayCoreApiNotInitializedException, FormattableString.Invariant($"{nameof(GatewayCoreAbstractApi.GatewayCoreApiNotInitializedException)} occurred in method {nameof(UnregisterAPIFactory)}."));
			}
			catch (Exception e)
			{
				mCoreLog?.LogError(e, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(UnregisterAPIFactory)}."));
			}
		}

		/// <summary>Gets the path to the data directory of the Gateway.</summary>
		public string DataDirectoryPath => Configuration.ConfigurationManagerService.DataDirectoryPath;

		/// <summary>Stops the process of the gateway and uses the message as termination reason.</summary>
		/// <param name="message">The message to be set as termination reason.</param>
		/// <returns>True if the operation succeeds.</returns>
		public bool StopRequest(string message)
		{
			// Requires Initialize to have run; before that mServicesHandler is null. There is no
			// disposed check here.
			return mServicesHandler.StopRequest(FormattableString.Invariant($"{nameof(AdminAdapterService)}"), message);
		}

		/// <summary>Gets the information of all <see cref="IAdapter"/> as string.</summary>
		/// <param name="adapterList">The name list of <see cref="IAdminAdapter"/>.</param>
		/// <returns>The information of all <see cref="IAdapter"/>.</returns>
		public string GetAdapterInformation(IList<IDeploymentItem> adapterList)
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(AdminAdapterService)}.{nameof(GetAdapterInformation)}({adapterList})"));
			}

			try
			{
				// A null or empty list yields the self-closing element "<AdminAdapter/>".
				if (adapterList == null || !adapterList.Any())
				{
					return "<AdminAdapter/>";
				}

				var message = new StringBuilder("<AdminAdapter>");

				foreach (var item in adapterList)
				{
					// The item's GUID is used as the adapter name. Items that do not resolve are
					// skipped silently, so two items with one match give "<AdminAdapter>" plus one
					// information string plus "</AdminAdapter>".
					var adapter = GetAdapter(item.GUID);

					if (adapter != null)
					{
						var information = adapter.GetInformation;
						// Adapter information is appended as is, without escaping.
						message.Append(information);
					}
				}

				message.Append("</AdminAdapter>");
				return message.ToString();
			}
			catch (Exception e)
			{
				mCoreLog?.LogCritical(e, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapterInformation)}."));
				throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapterInformation)}."), mCoreLog, LogLevel.Critical, e);
			}
		}

		/// <summary>Registers a <see cref="IAdminAdapter"/>.</summary>
		/// <param name="adapter">The <see cref="IAdminAdapter"/> to be registered.</param>
		public void RegisterAdapter(IAdminAdapter adapter)
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(RegisterAdapter)}.{nameof(RegisterAdapter)}({adapter})"));
			}

			try
			{
				// AddAdapter already wraps its failures, so callers get a GatewayServiceException
				// nested inside another.
				AddAdapter(adapter);
			}
			catch (Exception e)
			{
				mCoreLog?.LogCritical(e, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(RegisterAdapter)}."));
				throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(RegisterAdapter)}."), mCoreLog, LogLevel.Critical, e);
			}
		}

		/// <summary>Gets the <see cref="IAdminAdapter"/> with the specified <paramref name="adapterName"/>.</summary>
		/// <param name="adapterName">The name of the <see cref="IAdminAdapter"/>.</param>
		/// <returns>The <see cref="IAdminAdapter"/> with the specified <paramref name="adapterName"/>.</returns>
		public IAdminAdapter GetAdapter(string adapterName)
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(GetAdapter)}.{nameof(GetAdapter)}({adapterName})"));
			}

			try
			{
				// The direct cast throws for an adapter that is not IAdminAdapter, and that is
				// then wrapped. Before Initialize, mAdapterManager is null.
				return (IAdminAdapter)mAdapterManager.GetAdapter(adapterName);
			}
			catch (Exception e)
			{
				mCoreLog?.LogCritical(e, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapter)}."));
				throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapter)}."), mCoreLog, LogLevel.Critical, e);
			}
		}

		/// <summary>Gets all <see cref="IAdminAdapter"/> with the contract name <paramref name="contractName"/>.</summary>
		/// <param name="contractName">The contract name of the <see cref="IAdminAdapter"/>.</param>
		/// <returns>The <see cref="IList{T}"/> of <see cref="IAdminAdapter"/> with the contract name <paramref name="contractName"/>.</returns>
		public IList<IAdminAdapter> GetAdapters(string contractName)
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(GetAdapters)}.{nameof(GetAdapters)}({contractName})"));
			}

			try
			{
				// Unlike GetAdapter, "as" yields null entries for adapters that are not
				// IAdminAdapter instead of throwing.
				return mAdapterManager.GetAdapters(contractName).Select(adapter => adapter as IAdminAdapter).ToList();
			}
			catch (Exception e)
			{
				mCoreLog?.LogCritical(e, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}."));
				throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}."), mCoreLog, LogLevel.Critical, e);
			}
		}

		/// <summary>Gets all <see cref="IAdminAdapter"/> with one of the capabilities <paramref name="capabilities"/>.</summary>
		/// <param name="capabilities">The capabilities of the <see cref="IAdminAdapter"/>.</param>
		/// <returns>The <see cref="IList{T}"/> of <see cref="IAdminAdapter"/> with one of the capabilities <paramref name="capabilities"/>.</returns>
		public IList<IAdminAdapter> GetAdapters(IList<string> capabilities)
		{
			if (IsDisposed)
			{
				throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(GetAdapters)}.{nameof(GetAdapters)}({capabilities})"));
			}

			try
			{
				return mAdapterManager.GetAdapters(capabilities).Select(adapter => adapter as IAdminAdapter).ToList();
			}
			catch (Exception e)
			{
				mCoreLog?.LogCritical(e, FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}."));
				throw new GatewayServiceException(FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(GetAdapters)}."), mCoreLog, LogLevel.Critical, e);
			}
		}

		/// <summary>Releases the unmanaged resources held from <see cref="AdminAdapterService"/> and optionally releases the managed resources.</summary>
		/// <param name="disposing">
		/// True to release the managed and unmanaged resources;
		/// false to release unmanaged resources only.
		/// </param>
		protected override void Dispose(bool disposing)
		{
			// The factory is unregistered before the adapter manager is disposed. This override
			// never sets the disposed flag, so base.Dispose still sees it unset, clears its
			// dictionaries and then sets the flag.
			lock (LockDispose)
			{
				if (!IsDisposed)
				{
					if (disposing)
					{
						UnregisterAPIFactory();

						mAdapterManager?.Dispose();
						mAdapterManager = null;
					}
				}
			}

			base.Dispose(disposing);
		}
	}
}
