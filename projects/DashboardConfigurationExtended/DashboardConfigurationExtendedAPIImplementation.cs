/*
 * Serves the dashboard configuration data: it reads and saves one shared settings record, maps an
 * instrument name to its strategy name, lists systems, reports whether the database is connected,
 * and builds id-to-name lists of curves and run data for a strategy. The session is found on first
 * use by reading a private field of the UNICORN API factory through reflection. It is then cached,
 * and the instrument service obtained from it is cached too. On failure, the plain getters return
 * null, an empty string or false. Saving and the two list builders log the error and throw a new
 * exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Mimera.UNICORN.UPDC.Session;
using Mimera.UNICORN.PDC.User;
using Mimera.UNICORN.UPDC.Instrument;
using Mimera.UNICORN.Common.Data;
using Mimera.UNICORN.Common.DataContainers.User;
using Mimera.UNICORN.Common.DataContainers.Instrument;
using Mimera.UNICORN.Common.DMC.Exceptions;
using Mimera.UNICORN.Common.Session;
using Mimera.UNICORN.Common.Strategy;
using Mimera.UNICORN.DMC.Entity;
using DashboardConfigurationExtendedAPI;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;

namespace DashboardConfigurationExtended
{
	/// <summary>
	/// It derives from MarshalByRefObject, so callers in another application domain use it by
	/// reference; InitializeLifetimeService below returns null so such a reference does not expire.
	/// </summary>
	public class DashboardConfigurationExtendedAPIImplementation : MarshalByRefObject, IDashboardConfigurationExtendedAPI
	{
		/// <summary>
		/// Null until GetSession first runs; after that every call reuses the same session.
		/// </summary>
		private Mimera.UNICORN.UPDC.Session.ISession mSession;

		// access to services
		IInstrumentService mInstrumentService;

		// The logger
		private GE.Healthcare.UNICORN.PluginAPI.ILogTextMessageAPI mLogger;

		// constants for storing user settings
		private const string SETTINGS_IDENTIFIER = "LSDashboard";
		/// <summary>
		/// All reads and writes use this fixed user name, so every caller shares a single settings
		/// record rather than having one per logged-in user.
		/// </summary>
		private const string SETTINGS_USERNAME = "LSDashboardAdministrator";
		private const ApplicationTypeName SETTINGS_APPLICATION_TYPE_NAME = ApplicationTypeName.Dashboard;

		/// <summary>
		/// Only the logger is stored here; no session or service is looked up until a method first
		/// needs it.
		/// </summary>
		public DashboardConfigurationExtendedAPIImplementation(GE.Healthcare.UNICORN.PluginAPI.ILogTextMessageAPI logger)
		{
			mLogger = logger;
		}

		public System.Object GetUserSettings()
		{
			try
			{
				// The container is fetched by application type, identifier and user, and then
				// narrowed to the entry for that same user.
				UserSettingContainer mUserSettings = GetSession().GetUserService().GetUserSettings(SETTINGS_APPLICATION_TYPE_NAME, SETTINGS_IDENTIFIER, SETTINGS_USERNAME);
				UserSettingInfo mUserSettingsInfo = mUserSettings.GetUserSettings(SETTINGS_USERNAME);
				return mUserSettingsInfo.UserSettingsValue;
			}
			catch (Exception)
			{
				// Any failure, including a missing container or entry, gives null and is not
				// logged, so callers must read null as "no saved settings".
				return null;
			}
		}

		public void SaveUserSettings(string value)
		{
			try
			{
				ApplicationTypeName applicationTypeName = SETTINGS_APPLICATION_TYPE_NAME;
				// The existing container is loaded first, so the new value is written into it and
				// the container is saved as a whole.
				UserSettingContainer mUserSettings = GetSession().GetUserService().GetUserSettings(applicationTypeName, SETTINGS_IDENTIFIER, SETTINGS_USERNAME);
				// The string is stored under the settings identifier and marked with the Xml
				// container type.
				mUserSettings.SetUserSettingInDataContainer(SETTINGS_IDENTIFIER, value, typeof(Mimera.UNICORN.Common.DataContainers.User.Xml), SETTINGS_USERNAME, null, null, applicationTypeName);
				GetSession().GetUserService().SaveUserSettings(mUserSettings, false);
			}
			catch (NetworkFailureException networkException)
			{
				// Network and database failures become a ConfigurationException that carries a
				// message for the user; the original exception is kept only in the log.
				string message = "Unable to store the My Instruments dashboard configuration settings due to a network failure, please check your network connection and try again.";
				mLogger.LogErrorToUNICORNLog(message, networkException);
				throw new DashboardConfigurationExtendedAPI.ConfigurationException(message);
			}
			catch (DatabaseException databaseException)
			{
				string message = "Unable to store the My Instruments dashboard configuration settings due to a database connection failure, please check your database connection and try again.";
				mLogger.LogErrorToUNICORNLog(message, databaseException);
				throw new DashboardConfigurationExtendedAPI.ConfigurationException(message);
			}
			catch (Exception ex)
			{
				string message = "Unable to store the My Instruments dashboard configuration settings.";
				mLogger.LogErrorToUNICORNLog(message, ex);
				// Any other failure is rethrown as a plain Exception that carries only the
				// message.
				throw new Exception(message);
			}
		}

		/// <summary>
		/// Returns null to give the remoted object an infinite lifetime.
		/// </summary>
		public override Object InitializeLifetimeService()
		{
			return null;
		}

		/// <summary>
		/// Retrieves the strategy name corresponting to the selected instrument
		/// </summary>
		/// <param name="instrumentName"> chosen instrument in My Instruments from the dropdown list, e.g: AKTA Pure 29</param>
		/// <returns>The strategy name as a string, e.g: Reg_AKTA_Pure_29</returns>
		public string GetStrategyName(string instrumentName)
		{
			try
			{
				SystemContainer instrumentContainer = GetSystemContainer();

				// The iterator is checked with HasCurrent before the loop, so an empty system list
				// skips straight to the error log.
				var iInstrumentIter = instrumentContainer.GetAllSystems();
				if (iInstrumentIter.HasCurrent())
				{
					while (true)
					{
						// The first system whose name equals the argument exactly (an ordinal,
						// case-sensitive comparison) wins. The loop advances only after this
						// check, so the first entry is tested too.
						if (iInstrumentIter.SystemName == instrumentName)
						{
							int instrumentConfigurationId = iInstrumentIter.InstrumentConfigurationID;
							// The system's instrument configuration id is looked up in the
							// configuration descriptions to get the strategy name.
							return GetInstrumentConfigurationDescContainer().GetStrategyNameByInstrumentConfiguration(instrumentConfigurationId);
						}
						if (iInstrumentIter.HasNext() == false)
						{
							break;
						}
						iInstrumentIter.Next();
					}
				}
				// This is reached when no system has the given name.
				mLogger.LogErrorToUNICORNLog("The selected instrument (" + instrumentName + ") has no matching instrument configuration.");
			}
			catch (Exception ex)
			{
				mLogger.LogErrorToUNICORNLog("Error getting strategy name", ex);
			}
			// An empty string means "not found" or "failed". If it is passed on to
			// GetAvailableCurveData or GetAvailableRunData, they return an empty dictionary.
			return "";
		}

		/// <summary>
		/// Retrieves all the systems from the instrument service.
		/// </summary>
		/// <returns> Returns the systems ICollection. </returns>
		public ICollection GetAllSystems()
		{
			try
			{
				return GetInstrumentService().GetAllSystems(false);
			}
			catch (Exception ex)
			{
				mLogger.LogErrorToUNICORNLog("Unable to retrieve list of systems.", ex);
				// On failure the error is logged and null is returned instead of a collection.
				return null;
			}
		}

		public bool HasDBConnection()
		{
			try
			{
				return GetSession().HasDBConnection;
			}
			catch (Exception ex)
			{
				mLogger.LogErrorToUNICORNLog("Error getting database connection", ex);
				// A failure while reading the session is logged and reported as no connection.
				return false;
			}
		}

		#region helper methods to get objects from the API and the DLLs
		private Mimera.UNICORN.UPDC.Session.ISession GetSession()
		{
			if (mSession == null)
			{
				// The session is not yet obtained from UNICORN PDC so do this via reflections
				IAPIFactory apiFactory = AbstractAPIFactory.UniqueInstance.GetAPIFactory();
				// The field is looked up on the factory's runtime type. GetField returns null if
				// no such field exists, and then the next line throws; each public method that
				// reaches here does so inside a try block.
				FieldInfo member = apiFactory.GetType().GetField("updcSession", BindingFlags.NonPublic | BindingFlags.Instance);
				// The value is cached only when it is non-null; a null result leads to another
				// reflection lookup on the next call.
				mSession = (Mimera.UNICORN.UPDC.Session.ISession)member.GetValue(apiFactory);
			}
			return mSession;
		}
		private IInstrumentService GetInstrumentService()
		{
			if (mInstrumentService == null)
			{
				// The service is fetched from the session once and then reused.
				mInstrumentService = GetSession().GetInstrumentService();
			}
			return mInstrumentService;
		}
		/// <summary>
		/// Gets a dictionary of all available curves for the selected strategy.
		/// </summary>		
		/// <returns>An ODictionary of all the curves of the <code>curveDataDefinition</code>.</returns>
		public IDictionary<int, string> GetAvailableCurveData(string strategyName)
		{
			// A null or empty strategy name skips the lookup, so this empty dictionary is
			// returned.
			IDictionary<int, string> curveIds = new Dictionary<int, string>();

			try
			{
				if (!string.IsNullOrEmpty(strategyName))
				{
					// Definition data comes from the session's DmcSession, which is a separate
					// session object.
					Mimera.UNICORN.DMC.Session.ISession dmcSession = GetSession().DmcSession;

					ICurveDataInfoDataAccessor curveDataInfoDataAccessor = dmcSession.GetCurveDataInfoDataAccessor();

					//Get the curve data definitions based on the strategy name provided			
					using (ITransaction tx = dmcSession.GetTransaction())
					{
						// The definitions are read inside the transaction, which is disposed when
						// the using block ends.
						CurveDataDefinition[] curveDataDefinitions =
						  curveDataInfoDataAccessor.GetForStrategy(tx, strategyName).GetCurveDataDefinitions(new System.Collections.Specialized.StringCollection());
						// Passing true leaves digital curves out of the list.
						curveIds = GetAvailableCurves(curveDataDefinitions, true);
					}
				}
			}
			catch (NetworkFailureException networkException)
			{
				string message = "Unable to populate the curve selection list due to a network failure, please check your network connection and try again.";
				mLogger.LogErrorToUNICORNLog(message, networkException);
				throw new DashboardConfigurationExtendedAPI.ConfigurationException(message);
			}
			catch (DatabaseException databaseException)
			{
				string message = "Unable to populate the curve selection list due to a database connection failure, please check your database connection and try again.";
				mLogger.LogErrorToUNICORNLog(message, databaseException);
				throw new DashboardConfigurationExtendedAPI.ConfigurationException(message);
			}
			catch (Exception ex)
			{
				string message = "Unable to populate the curve selection list.";
				mLogger.LogErrorToUNICORNLog(message, ex);
				throw new Exception(message);
			}

			return curveIds;
		}

		/// <summary>
		/// Gets a dictionary of all available run data for the selected strategy.
		/// </summary>		
		/// <returns>An ODictionary of all the run and picture definitions.</returns>
		public IDictionary<int, string> GetAvailableRunData(string strategyName)
		{
			IDictionary<int, string> runIds = new Dictionary<int, string>();

			try
			{
				if (!string.IsNullOrEmpty(strategyName))
				{
					Mimera.UNICORN.DMC.Session.ISession dmcSession = GetSession().DmcSession;

					IRunDataInfoDataAccessor runDataInfoDataAccessor = dmcSession.GetRunDataInfoDataAccessor();
					IPictureDataInfoDataAccessor pictureInfoDataAccessor = dmcSession.GetPictureDataInfoDataAccessor();

					using (ITransaction tx = dmcSession.GetTransaction())
					{
						// Run and picture definitions are read in the same transaction.
						RunDataDefinition[] runDataDefinitions =
						  runDataInfoDataAccessor.GetForStrategy(tx, strategyName).GetRunData(new System.Collections.Specialized.StringCollection());

						PictureDataDefinition[] pictureDataDefinitions =
						  pictureInfoDataAccessor.GetForStrategy(tx, strategyName).GetPictureData(new System.Collections.Specialized.StringCollection());

						// This calls the private overload, which merges both arrays into one
						// dictionary.
						runIds = GetAvailableRunData(runDataDefinitions, pictureDataDefinitions);
					}
				}
			}
			catch (NetworkFailureException networkException)
			{
				string message = "Unable to populate the run data selection list due to a network failure, please check your network connection and try again.";
				mLogger.LogErrorToUNICORNLog(message, networkException);
				throw new DashboardConfigurationExtendedAPI.ConfigurationException(message);
			}
			catch (DatabaseException databaseException)
			{
				string message = "Unable to populate the run data selection list due to a database connection failure, please check your database connection and try again.";
				mLogger.LogErrorToUNICORNLog(message, databaseException);
				throw new DashboardConfigurationExtendedAPI.ConfigurationException(message);
			}
			catch (Exception ex)
			{
				string message = "Unable to populate the run data selection list.";
				mLogger.LogErrorToUNICORNLog(message, ex);
				throw new Exception(message);
			}

			return runIds;
		}

		/// <summary>
		/// The result is keyed by curve number, and the first definition with a given number is
		/// kept. For example, (1,"UV",analog), (2,"Cond",digital), (1,"UV2",analog) with
		/// removeDigital true gives {1:"UV"}.
		/// </summary>
		private IDictionary<int, string> GetAvailableCurves(CurveDataDefinition[] curveDataDefinitions, bool removeDigital)
		{
			Dictionary<int, string> curveItems = new Dictionary<int, string>();

			// A null or empty array gives an empty dictionary.
			if (curveDataDefinitions != null && curveDataDefinitions.Length > 0)
			{
				foreach (CurveDataDefinition definition in curveDataDefinitions)
				{
					// Do not allow the user to select digital curves
					if (removeDigital && definition.IsAnalog == false)
					{
						continue;
					}

					if (!curveItems.ContainsKey(definition.CurveNo))
					{
						curveItems.Add(definition.CurveNo, definition.Name);
					}
				}
			}

			return curveItems;
		}

		private IDictionary<int, string> GetAvailableRunData(RunDataDefinition[] runDefs, PictureDataDefinition[] picDefs)
		{
			Dictionary<int, string> runItems = new Dictionary<int, string>();

			// This shortcut applies only when both arrays are present and empty; the loops below
			// would also produce an empty result.
			if (runDefs != null && runDefs.Length == 0 &&
			  picDefs != null && picDefs.Length == 0)
			{
				return runItems;
			}

			if (runDefs != null)
			{
				foreach (RunDataDefinition definition in runDefs)
				{
					// Entries are keyed by StrategyId, and run definitions are added first, so on
					// a shared id the run name is kept. For example, run (5,"Run A") with pictures
					// (5,"Pic") and (7,"Pic B") gives {5:"Run A", 7:"Pic B"}.
					if (!runItems.ContainsKey(definition.StrategyId))
					{
						runItems.Add(definition.StrategyId, definition.Name);
					}
				}
			}

			if (picDefs != null)
			{
				foreach (PictureDataDefinition definition in picDefs)
				{
					if (!runItems.ContainsKey(definition.StrategyId))
					{
						runItems.Add(definition.StrategyId, definition.Name);
					}
				}
			}

			return runItems;
		}

		/// <summary>
		/// Get all systems the session is allowed to access.
		/// </summary>
		private SystemContainer GetSystemContainer()
		{
			try
			{
				// Any exception is rethrown unchanged, keeping its stack trace, and
				// GetStrategyName's handler logs it.
				return GetInstrumentService().GetAllSystems();
			}
			catch (Exception)
			{
				throw;
			}
		}

		private InstrumentConfigurationDescContainer GetInstrumentConfigurationDescContainer()
		{
			try
			{
				// Configuration descriptions are fetched again on every call; failures propagate
				// just as in GetSystemContainer.
				return GetInstrumentService().GetAllInstrumentConfigurationDesc();
			}
			catch (Exception)
			{
				throw;
			}
		}
		#endregion
	}
}
