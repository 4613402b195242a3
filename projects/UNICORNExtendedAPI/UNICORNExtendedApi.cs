using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UNICORNExtendedAPI
{
    /// <summary>
    /// Values are implicit and run from 0 in declaration order, e.g. Evaluation2 is 7 and
    /// InstrumentServer is 8. Inserting or reordering members changes the numbers of those after
    /// them.
    /// </summary>
    public enum ApplicationTypeName
    {
        /// <summary>
        /// Administration application
        /// </summary>
        Administration = 0,
        /// <summary>
        /// StartUp application
        /// </summary>
        StartUp,
        /// <summary>
        /// MethodEditor application
        /// </summary>
        MethodEditor,
        /// <summary>
        /// System control application
        /// </summary>
        SystemControl,
        /// <summary>
        /// Evaluation application
        /// </summary>
        Evaluation,
        /// <summary>
        /// PrimeView application
        /// </summary>
        PrimeView,
        /// <summary>
        /// Global scope
        /// </summary>
        Global,
        /// <summary>
        /// Evaluation2 application
        /// </summary>
        Evaluation2,
        /// <summary>
        /// Instrument server
        /// </summary>
        InstrumentServer
    }

    /// <summary>
    /// Supported methods for getting utilization data
    /// </summary>
    public enum UtilizationType
    {
        /// <summary>
        /// Daily type
        /// </summary>
        Daily = 0,
        /// <summary>
        /// Weekly type
        /// </summary>
        Weekly,
        /// <summary>
        /// Monthly type
        /// </summary>
        Monthly,
        /// <summary>
        /// Yearly type
        /// </summary>
        Yearly,
        /// <summary>
        /// Custom type
        /// </summary>
        Custom,
        /// <summary>
        /// Daily type, by day
        /// </summary>
        Day = Daily,
        /// <summary>
        /// Daily type, as the Mimera build names it
        /// </summary>
        AggregateByDay = Daily,
        /// <summary>
        /// Monthly type, by month
        /// </summary>
        Month = Monthly,
        /// <summary>
        /// Monthly type, as the Mimera build names it
        /// </summary>
        AggregateByMonth = Monthly
    }

    /// <summary>
    /// Implementations must also provide every member of IPluginAPI and IGeneralAPI. In
    /// UtilizationType, Day and AggregateByDay equal Daily, and Month and AggregateByMonth equal
    /// Monthly. GetUtilizationData therefore cannot tell these names apart, and ToString on such a
    /// value may return any of the matching names. GetUtilizationData returns a SortedList, so each
    /// timestamp appears at most once and entries iterate in ascending time order.
    /// </summary>
    public interface IUNICORNExtendedAPI: IPluginAPI, IGeneralAPI
    {
        /// <summary>
        /// gets all unhandled alerts information
        /// </summary>
        /// <returns> list of alert information</returns>
        List<IAlert> GetUnhandledAlerts();

        /// <summary>
        /// Unlike most members here, this returns the concrete InstrumentInformation type rather
        /// than an interface, so implementations must build that type.
        /// </summary>
        InstrumentInformation GetInstrumentInformation();

        /// <summary>
        /// get data from a particular user setting
        /// </summary>
        /// <param name="settingIdentifier">key for a setting within category. For example, "Cures/CnewReporter.ReportTemplate_0"</param>
        /// <param name="userName">name of the user for whom the setting should be returned</param>
        /// <param name="applicationTypeName">name of application for which the setting is applicable</param>
        /// <returns>Setting value corresponding to the given setting identifier.Null object is returned if setting could not be found</returns>
        object GetUserSettingValue(string settingIdentifier, string userName, ApplicationTypeName applicationTypeName);

        /// <summary>
        /// gets the name of an UNICORN instrument
        /// </summary>
        /// <returns>string containing instrument name</returns>
        string GetSystemName();

        /// <summary>
        /// gets the information about current status of an UNICORN instrument 
        /// </summary>
        /// <returns>instrument status containing details about current status of an UNICORN instrument</returns>
        IInstrumentStatus GetCurrentSystemStatus();

        /// <summary>
        /// gets the string corresponding to the run state for the current run
        /// </summary>
        /// <param name="systemRunState"></param>
        /// <returns>String corresponding to current run state such as "manual,"" running", etc</returns>
        string GetSystemRunStateMessage(SystemRunState systemRunState);

        /// <summary>
        /// gets user ID and session information relating to UNICORN database. The list will also contain information about current user
        /// </summary>
        /// <returns>list of ConnectionInfo objects or empty if no connetion is found</returns>
        List<ConnectionInfo> GetConnectedUsers();

        /// <summary>
        /// check if connection to UNICORN database is available
        /// </summary>
        /// <returns>true if database connection is there,false if not</returns>
        bool IsDatabaseAvailable();

        /// <summary>
        ///gets current TrendCurveData of all available curves 
        /// </summary>
        /// <returns>List of TrendCurveData each containing current data for particular curve</returns>
        List<ITrendCurveData> GetCurrentCurveData();

        /// <summary>
        /// gets current TrendCurveData of the given curve number
        /// </summary>
        /// <param name="curveId">curve Id for which data needs to be fetched</param>
        /// <returns>List containing TrendCurveData for specified curve,empty if curve Id is invalid</returns>
        List<ITrendCurveData> GetCurrentCurveData(int curveId);

        /// <summary>
        /// gets definitions of all trend curves present in the instrument.
        /// </summary>
        /// <returns> list containing available trend curves definition</returns>
        List<ITrendCurveDefinition> GetDefinitionsForAllTrendCurves();

        /// <summary>
        /// gets current set of all run data parameters and their values
        /// </summary>
        /// <returns> list of all run data parameters with their values</returns>
        List<IRunData> GetRunData();

        /// <summary>
        /// gets utilization data for a particular time range
        /// </summary>
        /// <param name="startTime">time to begin utilization data collection</param>
        /// <param name="endTime">time to end utilization data collection</param>
        /// <param name="utilType">enumerated value that defines specified utilization time range. For Daily, Weekly, Monthly and Yearly, 
        /// startTime and endTime will match the respective period; for Custom, start and end Time can be random</param>
        /// <returns>Sorted list with date and time as key for every hourwhenever a new value is required and corresponding
        /// UtilizationData as value</returns>
        SortedList<DateTime, IInstrumentUtilization> GetUtilizationData(DateTime startTime, DateTime endTime, UtilizationType utilType);

        /// <summary>
        /// checks if required version of UNICORN Extension is installed on the server
        /// </summary>
        bool IsUNICORNExtensionReady();

        /// <summary>
        /// gets report data corresponding to last batch. Data is provided as key value pair, where key is 
        /// name of the report data and value is the corresponding data
        /// </summary>
        /// <returns>The last batch report data</returns>
        IDictionary<string, string> GetSystemReportData();

        /// <summary>
        /// retrieves information about the service data defined in the instrument control configuration in UNICORN.
        /// </summary>
        /// <returns>service data information</returns>
        string GetServiceDataInfo();

        /// <summary>
        /// retrieves audit trail log for the last batch
        /// </summary>
        /// <param name="startTime"> time at which log should start</param>
        /// <param name="endTime">time at which log should end</param>
        string GetAuditTrailLog(DateTime startTime, DateTime endTime);
        string GetCustomPath(string nameOfElement);
    }
}
