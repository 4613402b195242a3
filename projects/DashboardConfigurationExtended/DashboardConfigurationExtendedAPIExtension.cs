using System;
using System.ComponentModel.Composition;
using GE.Healthcare.UNICORN.PluginAPI;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;

namespace DashboardConfigurationExtended
{
	/// <summary>
	/// This is the main entry point which is instantiated during the setup.
	/// </summary>
	[Export(CONTRACT_NAME, typeof(IUNICORNPlugin))]
	public class DashboardConfigurationExtendedAPIExtension: IUNICORNPlugin
	{
		/// <summary>
		/// The Export attribute and ContractName both use this value, so changing it changes the
		/// contract the plugin is exported under.
		/// </summary>
		private const string CONTRACT_NAME = "PDC_1.0";

		private const string PLUGIN_NAME = "DashboardConfigurationExtendedAPIExtensionAPIExtension";

		private const string FACTORY_NAME = "DashboardConfigurationExtendedAPIExtensionAPIFactory";

		private ILogTextMessageAPI mLogger;

		/// <summary>
		/// A unique identification name for this contract
		/// </summary>
		public string ContractName { get { return CONTRACT_NAME; } }

		/// <summary>
		/// A unique identification name for the plugin
		/// </summary>
		public string PluginName { get { return PLUGIN_NAME; } }

		/// <summary>
		/// Called by UNICORN on start-up, register the factory
		/// to be used to access the API's exposed to
		/// the other plugins and modules in UNICORN
		/// </summary>
		public void Initialize()
		{
			// The cast assumes the host's current factory implements IPluginAPIFactory; otherwise
			// it throws InvalidCastException.
			IPluginAPIFactory pluginAPIFactory = (IPluginAPIFactory)AbstractAPIFactory.UniqueInstance.GetAPIFactory();
			mLogger = pluginAPIFactory.GetAPIImplementation<ILogTextMessageAPI>(this);
			// Registering comes after fetching the logger because the factory takes the logger in
			// its constructor. It is registered under FACTORY_NAME.
			AbstractAPIFactory.UniqueInstance.RegisterAPIFactory(FACTORY_NAME, new DashboardConfigurationExtendedAPIFactory(mLogger));
		}

		/// <summary>
		/// Called by the container when the application is shutting down, free resources
		/// </summary>
		public void Dispose()
		{
			Dispose(true);

			// Stops the finalizer from calling Dispose(false) again after an explicit Dispose.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~DashboardConfigurationExtendedAPIExtension()
		{
			// Passing false means overrides should release only unmanaged state on this path.
			Dispose(false);
		}

		/// <summary>
		/// Virtual method 
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
		}
	}
}
