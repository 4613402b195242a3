// Stands in for the data, event-argument and service-interface types of UNICORN's instrument-server assemblies
// (Common, DMC, PDC, SPDC). Written once under GE.Healthcare.UNICORN.*; the build compiles this file a second time
// under Mimera.UNICORN.* (UNICORN.HostApi.csproj), so only relative names are used below the root namespace.
// Enums hold the union of the names the callers use. Only the members the callers use.
namespace GE.Healthcare.UNICORN
{
    namespace Common.Data
    {
        /// <summary>State of an instrument system; the names reach UNICORNExtendedAPI.SystemRunState by name.</summary>
        public enum SystemState
        {
            Unknown,
            None,
            Offline,
            Missing,
            Disconnected,
            Initializing,
            UncertainConfiguration,
            Idle,
            Running,
            ManualRun,
            MethodRunning,
            Watch,
            Stopped,
            Chased,
            Disposing
        }

        public enum AlertTypeName
        {
            Warning,
            Alarm,
            Error
        }

        public enum RetentionTypeName
        {
            RetentionTime,
            RetentionVolume,
            Time = RetentionTime,
            Volume = RetentionVolume
        }

        public enum ApplicationTypeName
        {
            Administration,
            StartUp,
            MethodEditor,
            SystemControl,
            Evaluation,
            PrimeView,
            Global,
            Evaluation2,
            InstrumentServer,
            Dashboard
        }
    }

    namespace Common.Events.EventArguments
    {
        using System;
        using System.Collections.Generic;
        using Common.Data;
        using Common.DataContainers.Curve;

        public class SystemStateEventArgs : EventArgs
        {
            public SystemState State { get; internal set; }
        }

        public class NewRunEventArgs : EventArgs
        {
        }

        public class AliveEventArgs : EventArgs
        {
        }

        public class ShutDownEventArgs : EventArgs
        {
        }

        public class DatabaseAvailabilityChangedEventArgs : EventArgs
        {
            public bool IsRestored { get; internal set; }
        }

        public class AlertEventArgs : EventArgs
        {
            public int AlertID { get; internal set; }
            public string AlertText { get; internal set; }
            public bool Acknowledged { get; internal set; }
            public DateTimeOffset TimeStamp { get; internal set; }
            public AlertTypeName Type { get; internal set; }
        }

        public class ErrorEventArgs : EventArgs
        {
            public int ErrorID { get; internal set; }
            public string ErrorText { get; internal set; }
            public bool Acknowledged { get; internal set; }
            public DateTimeOffset TimeStamp { get; internal set; }
            public bool PauseAction { get; internal set; }
        }

        public class UnciornErrorEventArgs : EventArgs
        {
            public string ErrorText { get; internal set; }
            public bool Acknowledged { get; internal set; }
            public DateTimeOffset TimeStamp { get; internal set; }
        }

        public class CurveDataEventArgs : EventArgs
        {
            public DateTimeOffset TimeStamp { get; internal set; }
            public float TimeFirstSample { get; internal set; }
            public float DeltaTime { get; internal set; }
            public List<CurvePoint> Values { get; internal set; }
        }

        public class CombinedCurveDataEventArgs : EventArgs
        {
            public int[] StrategyId { get; internal set; }
            public float[] DeltaTime { get; internal set; }
            public float[] TimeFirstSample { get; internal set; }
            public float[][] Values { get; internal set; }
            public float[][] AccVolumes { get; internal set; }
            public bool[] CompleteCurve { get; internal set; }
        }
    }

    namespace Common.DataContainers.Curve
    {
        public class CurvePoint
        {
            public float AccVolume { get; internal set; }
            public float Value { get; internal set; }
        }
    }

    namespace Common.DataContainers.Instrument
    {
        public interface ISystemIterator
        {
            string SystemName { get; }
            string ComputerName { get; }
            string ICUSerialNumber { get; }
            int InstrumentConfigurationID { get; }
            bool HasCurrent();
            bool HasNext();
            void Next();
        }
    }

    namespace Common.DataContainers.User
    {
        /// <summary>One user's value of a setting.</summary>
        public class UserSettingInfo
        {
            public UserSettingInfo(string userName, object value)
            {
                UserName = userName;
                UserSettingsValue = value;
            }

            public string UserName { get; }
            public object UserSettingsValue { get; }
        }
    }

    namespace Common.Exceptions
    {
        using System;

        public class InvalidArgumentException : ArgumentException
        {
            public InvalidArgumentException(string method, string parameter, object value, string message)
                : base($"{method}: {message} ({parameter} = '{value}')", parameter)
            {
            }
        }
    }

    namespace Common.Instrument
    {
        using System.Xml.Linq;

        /// <summary>An instrument configuration; its text is its XML.</summary>
        public class InstrumentConfiguration
        {
            public string Name { get; internal set; }
            public string StrategyName { get; internal set; }
            public string StrategyNotes { get; internal set; }

            public override string ToString()
            {
                return new XElement("InstrumentConfiguration", new XAttribute("Name", Name ?? string.Empty),
                    new XElement("Strategy", StrategyName), new XElement("StrategyNotes", StrategyNotes)).ToString(SaveOptions.DisableFormatting);
            }
        }
    }

    namespace Common.Session
    {
        public interface IConnection
        {
            string UserName { get; }
            string ClientComputerName { get; }
            string Status { get; }
        }
    }

    namespace Common.InstrumentState
    {
        using System.Collections;

        public class RunDataItem
        {
            public ArrayList Value { get; internal set; }
        }

        public class PictureDataItem
        {
            public ArrayList Value { get; internal set; }
        }
    }

    namespace Common.Strategy
    {
        using System.Globalization;
        using InstrumentSimulation;

        public class ParameterData
        {
            public string Unit { get; internal set; }
            public int NumberOfDecimals { get; internal set; }
        }

        public class CurveDataDefinition
        {
            internal CurveDataDefinition(CurveDefinition definition)
            {
                Name = definition.Name;
                CurveNo = definition.CurveNo;
                ScanInterval = definition.ScanInterval;
                IsAnalog = definition.IsAnalog;
                NumberOfDecimals = definition.Decimals;
                GetAnalogData = IsAnalog ? new ParameterData { Unit = definition.Unit, NumberOfDecimals = definition.Decimals } : null;
            }

            public string Name { get; }
            public int CurveNo { get; }
            public float ScanInterval { get; }
            public bool IsAnalog { get; }
            public int NumberOfDecimals { get; }
            public ParameterData GetAnalogData { get; }
        }

        /// <summary>A run data or picture data item of the strategy.</summary>
        public abstract class StrategyDataDefinition
        {
            private readonly string[] mTexts;

            internal StrategyDataDefinition(DataDefinition definition)
            {
                StrategyId = definition.Id;
                Name = definition.Name;
                IsAnalog = definition.IsAnalog;
                mTexts = definition.Texts;
                GetAnalogData = IsAnalog ? new ParameterData { Unit = definition.Unit, NumberOfDecimals = definition.Decimals } : null;
            }

            public int StrategyId { get; }
            public string Name { get; }
            public bool IsAnalog { get; }
            public ParameterData GetAnalogData { get; }

            /// <summary>An analog value with the item's decimals, or the text of a digital value.</summary>
            public string GetValueText(float value)
            {
                return IsAnalog ? value.ToString("F" + GetAnalogData.NumberOfDecimals, CultureInfo.InvariantCulture) : GetValueText((int)value);
            }

            public string GetValueText(int value)
            {
                if (IsAnalog)
                {
                    return GetValueText((float)value);
                }

                return value >= 0 && value < mTexts.Length ? mTexts[value] : value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public class RunDataDefinition : StrategyDataDefinition
        {
            internal RunDataDefinition(DataDefinition definition) : base(definition)
            {
            }
        }

        public class PictureDataDefinition : StrategyDataDefinition
        {
            internal PictureDataDefinition(DataDefinition definition) : base(definition)
            {
            }
        }
    }

    namespace DMC.Record
    {
        using System;

        /// <summary>An audit trail entry as the database holds it.</summary>
        public class AuditTrailRecord
        {
            public string GroupName { get; internal set; }
            public DateTimeOffset OccurredAtServer { get; internal set; }
            public string ComputerName { get; internal set; }
            public string PerformedByName { get; internal set; }
        }
    }

    namespace DMC.Data.KeyValue.Settingshandler
    {
        using System.Linq;
        using Common.DataContainers.User;

        /// <summary>The rows of a user setting; asking for a user without a row fails as indexing an empty record set does.</summary>
        public class SettingsHandlerRecordSetIterator
        {
            private readonly UserSettingInfo[] mRows;

            internal SettingsHandlerRecordSetIterator(params UserSettingInfo[] rows)
            {
                mRows = rows;
            }

            public UserSettingInfo GetUserSettings(string userName)
            {
                return mRows.Where(r => r.UserName == userName).ToArray()[0];
            }
        }
    }

    namespace DMC.Session
    {
        using System;
        using DMC.Entity;
        using DMC.Record;

        public interface ISession
        {
            bool CheckDatabaseConnection(int timeout);
            AuditTrailRecord[] GetAuditTrailRecords(string systemName, DateTimeOffset from, DateTimeOffset to);
            ICurveDataInfoDataAccessor GetCurveDataInfoDataAccessor();
            IRunDataInfoDataAccessor GetRunDataInfoDataAccessor();
            IPictureDataInfoDataAccessor GetPictureDataInfoDataAccessor();
            ITransaction GetTransaction();
        }
    }

    namespace PDC.Configuration
    {
        using System;
        using System.Xml;

        public interface IConfigurationService
        {
            string LogPath { get; }
            Version GetSPDCVersion();
            Version GetUnicornClientVersion();
            XmlDocument GetSystemInformation();
            string GetInstrumentServerInformationForErrorReport(string systemName, bool intendToExport);
        }
    }

    namespace PDC.User
    {
        using Common.Data;
        using Common.DataContainers.User;
        using DMC.Data.KeyValue.Settingshandler;

        public interface IUserService
        {
            SettingsHandlerRecordSetIterator GetUserSettings(string settingIdentifier, string userName, ApplicationTypeName applicationTypeName);
            UserSettingContainer GetUserSettings(ApplicationTypeName applicationTypeName, string settingIdentifier, string userName);
            void SaveUserSettings(UserSettingContainer userSettings, bool global);
        }
    }

    namespace SPDC.Session
    {
        using System.Collections;
        using System.Collections.Generic;
        using Common.Session;
        using PDC.Configuration;
        using PDC.User;
        using SPDC.Events;
        using SPDC.Instrument;
        using SPDC.InstrumentState;
        using SPDC.Strategy;

        public interface ISessionHandler
        {
            List<string> GetSystemNames();
            ISession GetSession(string systemName);
        }

        public interface ISession
        {
            bool ProperlyInitialized { get; }
            DMC.Session.ISession DmcSession { get; }
            string SystemName { get; }
            string UserName { get; }
            string SessionId { get; }
            string AccessGroupName { get; }
            IConnection Connect(string userName, string clientName, string sessionId, string accessGroupName);
            ArrayList GetAllConnections();
            string GetDatabaseInformation();
            IConfigurationService GetConfigurationService();
            IInstrumentService GetInstrumentService();
            IInstrumentStateService GetInstrumentStateService();
            IRunService GetRunService();
            IStrategyService GetStrategyService();
            IEventService GetEventService();
            IUserService GetUserService();
        }

        public interface IRunService
        {
            string GetCurrentMethodName();
            void GetCurrentAccumulatedCurve(int sacId, out float deltaTime, out float timeFirstPoint, out float[] values, out float[] accVolumes);
        }
    }

    namespace SPDC.Instrument
    {
        using System.Collections.Specialized;
        using Common.DataContainers.Instrument;
        using Common.Instrument;

        public interface IInstrumentService
        {
            bool IsControlledShutDown { get; }
            string InstrumentConfigurationName { get; }
            bool HasVID { get; }
            ISystemIterator GetSystemInformation();
            InstrumentConfiguration GetInstrumentConfiguration(string systemName);
            StringCollection GetExcludedComponents();
            string GetOperationalStatistics();
        }
    }

    namespace SPDC.InstrumentState
    {
        using System;
        using System.Collections;
        using Common.Data;
        using Common.Session;

        public interface IInstrumentStateService
        {
            string BlockName { get; }
            ICollection GetUnAcknowledgedAlerts(IConnection connection);
            ICollection GetUnAcknowledgedErrors(IConnection connection);
            ICollection GetUnAcknowledgedUnicornErrors(IConnection connection);
            SystemState GetSystemState(out DateTimeOffset timeStamp);
            int GetScoutingIndex(out DateTimeOffset timeStamp);
            Hashtable GetRunData(IConnection connection);
            Hashtable GetPictureData(IConnection connection);
        }
    }

    namespace SPDC.Strategy
    {
        using System.Collections.Generic;
        using System.Collections.Specialized;
        using Common.Data;
        using Common.Strategy;

        public interface IStrategyService
        {
            string GetRetentionUnitName(RetentionTypeName retentionType);
            Dictionary<int, RunDataDefinition> GetRunDataDefinitions(StringCollection excludedComponents);
            Dictionary<int, PictureDataDefinition> GetPictureDataDefinitions(StringCollection excludedComponents);
        }
    }

    namespace SPDC.Events
    {
        using System;
        using Common.Session;

        public interface IEventService
        {
            void RegisterListener<T>(IConnection connection, EventHandler<T> handler) where T : EventArgs;
            void UnRegisterListener<T>(IConnection connection, EventHandler<T> handler) where T : EventArgs;
        }
    }
}
