using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;
using DashboardConfigurationExtendedAPI;

namespace DashboardConfigurationExtended
{
	/// <summary>
	/// Factory class for creating instances of the API's
	/// </summary>
	public class DashboardConfigurationExtendedAPIFactory : IPluginAPIFactory
	{
		private ILogTextMessageAPI mLogger;

		public DashboardConfigurationExtendedAPIFactory(ILogTextMessageAPI logger)
		{
			mLogger = logger;
		}

		/// <summary>
		/// Factory method for creating instance of type <code>TAPIType</code> which is has not been instantiated yet.
		/// </summary>
		/// <typeparam name="TAPIType">The interface type to return the instance as. The interface type needs to inherit from IGeneralAPI.</typeparam>
		public TAPIType GetAPIImplementation<TAPIType>() where TAPIType : class, IGeneralAPI
		{
			return (TAPIType)GetAPIImplementationInternal<TAPIType>(null);
		}

		/// <summary>
		/// Factory method for creating instance of type <code>TAPIType</code> which has been instantiated with the <code>thePlugin</code> API.
		/// </summary>
		/// <typeparam name="TAPIType">The interface type to return the instance as. The interface type needs to inherit from IPluginAPI.</typeparam>
		/// <param name="thePlugin">The plugin interface of the plugin requesting the API.</param>
		public TAPIType GetAPIImplementation<TAPIType>(IUNICORNPlugin thePlugin) where TAPIType : class, IPluginAPI
		{
			return (TAPIType)GetAPIImplementationInternal<TAPIType>(thePlugin);
		}

		private IGeneralAPI GetAPIImplementationInternal<TAPIType>(IUNICORNPlugin thePlugin)
		{
			// This is an exact type match, so a base or derived interface of
			// IDashboardConfigurationExtendedAPI gets null.
			if (typeof(TAPIType) == typeof(IDashboardConfigurationExtendedAPI))
			{
				// A new instance is made on every call, and all instances share the logger given
				// to this factory.
				return new DashboardConfigurationExtendedAPIImplementation(mLogger);
			}

			// Both public overloads then return null, because casting null to a class type does
			// not throw.
			return null;
		}
	}
}
