using System.Collections;
using System.Collections.Generic;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;

namespace DashboardConfigurationExtendedAPI
{
	/// <summary>
	/// The My Instruments dashboard configuration API: the dashboard settings in the UNICORN user settings,
	/// the systems, their strategies and the curves and run data a strategy offers.
	/// </summary>
	public interface IDashboardConfigurationExtendedAPI : IPluginAPI, IGeneralAPI
	{
		/// <summary>
		/// The stored dashboard settings (JSON), or null when there are none.
		/// </summary>
		object GetUserSettings();

		/// <summary>
		/// Stores the dashboard settings (JSON).
		/// </summary>
		void SaveUserSettings(string value);

		/// <summary>
		/// The names of all systems.
		/// </summary>
		ICollection GetAllSystems();

		/// <summary>
		/// Whether the session has a database connection.
		/// </summary>
		bool HasDBConnection();

		/// <summary>
		/// The strategy name of the instrument configuration of a system.
		/// </summary>
		string GetStrategyName(string instrumentName);

		/// <summary>
		/// The analog curves of a strategy by curve number.
		/// </summary>
		IDictionary<int, string> GetAvailableCurveData(string strategyName);

		/// <summary>
		/// The run and picture data of a strategy by strategy id.
		/// </summary>
		IDictionary<int, string> GetAvailableRunData(string strategyName);
	}
}
