// Stands in for UNICORN's instrument-server session (reached through RemotingHelper, in-process here) and its services:
// each answer is read from the simulated instrument and server (Simulation.cs). Written once under
// GE.Healthcare.UNICORN.* and compiled a second time under Mimera.UNICORN.* (UNICORN.HostApi.csproj).
namespace GE.Healthcare.UNICORN
{
    namespace Common.Utilities
    {
        using System;
        using System.Runtime.Remoting;
        using System.Text.RegularExpressions;
        using InstrumentSimulation;

        /// <summary>Opens the remoting channels to the instrument server; the server is in-process here, so there is none to open.</summary>
        public class NetworkHelper : IDisposable
        {
            public NetworkHelper(bool secure, int port)
            {
            }

            public void Dispose()
            {
            }
        }

        public static class RemotingHelper
        {
            /// <summary>The object the instrument server publishes at the address.</summary>
            public static object GetObject(Type type, string url)
            {
                InstrumentServer server = InstrumentServer.Find(url) ?? throw new RemotingException($"No instrument server listens at {url}.");
                if (type != typeof(SPDC.Session.ISessionHandler))
                {
                    throw new RemotingException($"{url} serves no {type.Name}.");
                }

                return new SPDC.Context.SimulatedSessionHandler(server);
            }
        }

        public class LocalStringBuilder
        {
            private static readonly LocalStringBuilder sInstance = new LocalStringBuilder();

            public static LocalStringBuilder GetUniqueInstance()
            {
                return sInstance;
            }

            /// <summary>The text shown for a system state: its name in words, e.g. "Manual run".</summary>
            public string GetMessage(Common.Data.SystemState state)
            {
                string words = Regex.Replace(state.ToString(), "(?<=[a-z])(?=[A-Z])", " ");
                return words.Substring(0, 1) + words.Substring(1).ToLowerInvariant();
            }
        }
    }

    namespace Common.Security
    {
        using InstrumentSimulation;

        public class SimulatedConnection : System.MarshalByRefObject, Common.Session.IConnection
        {
            internal SimulatedConnection(ConnectionRecord record)
            {
                Record = record;
            }

            internal ConnectionRecord Record { get; }
            public string UserName => Record.UserName;
            public string ClientComputerName => Record.ComputerName;
            public string Status => Record.Status;
        }
    }

    namespace Common.DataContainers.Instrument
    {
        using System.Collections.Generic;
        using InstrumentSimulation;

        public class SystemIterator : ISystemIterator
        {
            private readonly List<SimulatedInstrument> mSystems;
            private int mIndex;

            internal SystemIterator(List<SimulatedInstrument> systems, int index)
            {
                mSystems = systems;
                mIndex = index;
            }

            private SimulatedInstrument System => mSystems[mIndex];
            public string SystemName => System.SystemName;
            public string ComputerName => System.ComputerName;
            public string ICUSerialNumber => System.SerialNumber;

            /// <summary>Instrument configurations are numbered from 1 by the first system that has them.</summary>
            public int InstrumentConfigurationID => mSystems.FindIndex(s => s.ConfigurationName == System.ConfigurationName) + 1;

            public bool HasCurrent() => mIndex < mSystems.Count;
            public bool HasNext() => mIndex + 1 < mSystems.Count;
            public void Next() => mIndex++;
        }
    }

    namespace SPDC.Context
    {
        using System;
        using System.Collections;
        using System.Collections.Generic;
        using System.Linq;
        using System.Xml.Linq;
        using Common.Security;
        using Common.Session;
        using DMC.Record;
        using InstrumentSimulation;
        using PDC.Configuration;
        using PDC.User;
        using SPDC.Events;
        using SPDC.Instrument;
        using SPDC.InstrumentState;
        using SPDC.Session;
        using SPDC.Strategy;

        public class SimulatedSessionHandler : MarshalByRefObject, SPDC.Session.ISessionHandler
        {
            private readonly InstrumentServer mServer;

            internal SimulatedSessionHandler(InstrumentServer server)
            {
                mServer = server;
            }

            public List<string> GetSystemNames()
            {
                return mServer.Systems.Select(s => s.SystemName).ToList();
            }

            public SPDC.Session.ISession GetSession(string systemName)
            {
                return new SimulatedSession(mServer, mServer.Systems.First(s => s.SystemName == systemName));
            }
        }

        /// <summary>The server's session on one system.</summary>
        public class SimulatedSession : MarshalByRefObject, SPDC.Session.ISession
        {
            private readonly InstrumentServer mServer;
            private readonly SimulatedInstrument mSystem;
            private readonly SimulatedEventService mEventService;

            internal SimulatedSession(InstrumentServer server, SimulatedInstrument system)
            {
                mServer = server;
                mSystem = system;
                mEventService = new SimulatedEventService(system);
            }

            public bool ProperlyInitialized => mServer.Systems.Contains(mSystem);
            public DMC.Session.ISession DmcSession => new DMC.Context.SimulatedDatabaseSession(mServer);
            public string SystemName => mSystem.SystemName;
            public string UserName => mServer.ServiceUser;
            public string SessionId => mServer.SessionId;
            public string AccessGroupName => mServer.AccessGroup;

            public IConnection Connect(string userName, string clientName, string sessionId, string accessGroupName)
            {
                if (sessionId != mServer.SessionId)
                {
                    throw new UnauthorizedAccessException($"Session {sessionId} of {userName} is not a session of the instrument server.");
                }

                return new SimulatedConnection(mSystem.Connect(userName, mSystem.ComputerName, "Connected"));
            }

            public ArrayList GetAllConnections()
            {
                return new ArrayList(mSystem.Connections.Select(c => new SimulatedConnection(c)).ToArray());
            }

            public string GetDatabaseInformation()
            {
                return new XElement("Database", new XElement("Name", mServer.DatabaseName), new XElement("Available", mServer.DatabaseAvailable)).ToString(SaveOptions.DisableFormatting);
            }

            public IConfigurationService GetConfigurationService() => new Common.Config.SimulatedConfigurationService(mServer, mSystem);
            public IInstrumentService GetInstrumentService() => new PDC.Instrument.SimulatedInstrumentService(mServer, mSystem);
            public IInstrumentStateService GetInstrumentStateService() => new PDC.InstrumentState.SimulatedInstrumentStateService(mSystem);
            public IRunService GetRunService() => new SPDC.Run.SimulatedRunService(mSystem);
            public IStrategyService GetStrategyService() => new SimulatedStrategyService(mSystem);
            public IEventService GetEventService() => mEventService;
            public IUserService GetUserService() => new PDC.User.SimulatedUserService(mServer);
        }

        public class SimulatedStrategyService : IStrategyService
        {
            private readonly SimulatedInstrument mSystem;

            internal SimulatedStrategyService(SimulatedInstrument system)
            {
                mSystem = system;
            }

            public string GetRetentionUnitName(Common.Data.RetentionTypeName retentionType)
            {
                return retentionType == Common.Data.RetentionTypeName.RetentionTime ? SimulatedInstrument.TimeUnit : SimulatedInstrument.VolumeUnit;
            }

            public Dictionary<int, Common.Strategy.RunDataDefinition> GetRunDataDefinitions(System.Collections.Specialized.StringCollection excludedComponents)
            {
                return mSystem.Data.Where(d => !d.IsPicture && !excludedComponents.Contains(d.Component))
                    .ToDictionary(d => d.Id, d => new Common.Strategy.RunDataDefinition(d));
            }

            public Dictionary<int, Common.Strategy.PictureDataDefinition> GetPictureDataDefinitions(System.Collections.Specialized.StringCollection excludedComponents)
            {
                return mSystem.Data.Where(d => d.IsPicture && !excludedComponents.Contains(d.Component))
                    .ToDictionary(d => d.Id, d => new Common.Strategy.PictureDataDefinition(d));
            }

            /// <summary>The strategy's curves by SAC id (callers find this member by reflection).</summary>
            public Dictionary<int, Common.Strategy.CurveDataDefinition> GetCurveDataDefinitionDictionary(System.Collections.Specialized.StringCollection excludedComponents)
            {
                return mSystem.Curves.Where(c => !excludedComponents.Contains(c.Component))
                    .ToDictionary(c => c.Id, c => new Common.Strategy.CurveDataDefinition(c));
            }
        }

        /// <summary>Passes the instrument's changes to the listeners registered for their event arguments.</summary>
        public class SimulatedEventService : IEventService
        {
            private readonly List<Delegate> mListeners = new List<Delegate>();

            internal SimulatedEventService(SimulatedInstrument system)
            {
                system.Raised += OnRaised;
            }

            public void RegisterListener<T>(IConnection connection, EventHandler<T> handler) where T : EventArgs
            {
                lock (mListeners) mListeners.Add(handler);
            }

            public void UnRegisterListener<T>(IConnection connection, EventHandler<T> handler) where T : EventArgs
            {
                lock (mListeners) mListeners.Remove(handler);
            }

            private void OnRaised(string kind, object argument)
            {
                EventArgs args;
                switch (kind)
                {
                    case "State":
                        args = new Common.Events.EventArguments.SystemStateEventArgs { State = (Common.Data.SystemState)Enum.Parse(typeof(Common.Data.SystemState), (string)argument) };
                        break;
                    case "NewRun":
                        args = new Common.Events.EventArguments.NewRunEventArgs();
                        break;
                    case "Database":
                        args = new Common.Events.EventArguments.DatabaseAvailabilityChangedEventArgs { IsRestored = (bool)argument };
                        break;
                    case "Alive":
                        args = new Common.Events.EventArguments.AliveEventArgs();
                        break;
                    default:
                        args = PDC.InstrumentState.SimulatedInstrumentStateService.ToEventArgs((AlertRecord)argument);
                        break;
                }

                Delegate[] listeners;
                lock (mListeners) listeners = mListeners.ToArray();
                foreach (Delegate listener in listeners.Where(l => l.GetType().GetGenericArguments()[0] == args.GetType()))
                {
                    listener.DynamicInvoke(this, args);
                }
            }
        }
    }

    namespace SPDC.Run
    {
        using InstrumentSimulation;

        public class SimulatedRunService : SPDC.Session.IRunService
        {
            private readonly SimulatedInstrument mSystem;

            internal SimulatedRunService(SimulatedInstrument system)
            {
                mSystem = system;
            }

            public string GetCurrentMethodName() => mSystem.MethodName;

            public void GetCurrentAccumulatedCurve(int sacId, out float deltaTime, out float timeFirstPoint, out float[] values, out float[] accVolumes)
            {
                timeFirstPoint = 0f;
                mSystem.GetAccumulatedCurve(sacId, out deltaTime, out values, out accVolumes);
            }
        }
    }

    namespace Common.Config
    {
        using System;
        using System.Xml;
        using InstrumentSimulation;

        public class SimulatedConfigurationService : PDC.Configuration.IConfigurationService
        {
            private readonly InstrumentServer mServer;
            private readonly SimulatedInstrument mSystem;

            internal SimulatedConfigurationService(InstrumentServer server, SimulatedInstrument system)
            {
                mServer = server;
                mSystem = system;
            }

            public string LogPath => mServer.LogPath;
            public Version GetSPDCVersion() => mServer.Version;
            public Version GetUnicornClientVersion() => mServer.Version;

            /// <summary>The computer the server runs on.</summary>
            public XmlDocument GetSystemInformation()
            {
                var document = new XmlDocument();
                document.LoadXml($"<Computer><Name>{Environment.MachineName}</Name><OperatingSystem>{Environment.OSVersion}</OperatingSystem>"
                                 + $"<Processors>{Environment.ProcessorCount}</Processors><Runtime>{Environment.Version}</Runtime></Computer>");
                return document;
            }

            public string GetInstrumentServerInformationForErrorReport(string systemName, bool intendToExport)
            {
                return $"UNICORN Instrument Server {mServer.Version}: system {systemName} {mSystem.State}, "
                       + $"{mSystem.Connections.Length} connection(s), database {(mServer.DatabaseAvailable ? "available" : "unavailable")}";
            }
        }
    }

    namespace PDC.Instrument
    {
        using System;
        using System.Collections.Specialized;
        using System.Linq;
        using System.Xml.Linq;
        using Common.DataContainers.Instrument;
        using InstrumentSimulation;

        public class SimulatedInstrumentService : SPDC.Instrument.IInstrumentService
        {
            private readonly InstrumentServer mServer;
            private readonly SimulatedInstrument mSystem;

            internal SimulatedInstrumentService(InstrumentServer server, SimulatedInstrument system)
            {
                mServer = server;
                mSystem = system;
            }

            public bool IsControlledShutDown => mSystem.ServiceUnreachable ? throw new System.Runtime.Remoting.RemotingException("The instrument service cannot be reached.") : mSystem.ControlledShutDown;
            public string InstrumentConfigurationName => mSystem.ConfigurationName;
            public bool HasVID => mSystem.HasVID;
            public ISystemIterator GetSystemInformation() => new SystemIterator(mServer.Systems, mServer.Systems.IndexOf(mSystem));

            public Common.Instrument.InstrumentConfiguration GetInstrumentConfiguration(string systemName)
            {
                SimulatedInstrument system = mServer.Systems.First(s => s.SystemName == systemName);
                return new Common.Instrument.InstrumentConfiguration { Name = system.ConfigurationName, StrategyName = system.StrategyName, StrategyNotes = system.StrategyNotes };
            }

            public StringCollection GetExcludedComponents()
            {
                var components = new StringCollection();
                components.AddRange(mSystem.ExcludedComponents.ToArray());
                return components;
            }

            /// <summary>The system's runs and their hours, from its audit trail.</summary>
            public string GetOperationalStatistics()
            {
                int methodRuns = 0, manualRuns = 0;
                double hours = 0;
                DateTimeOffset? started = null;
                foreach (AuditRecord record in mSystem.AuditTrail.OrderBy(r => r.Time))
                {
                    if (record.GroupName.StartsWith("Started", StringComparison.Ordinal) && record.GroupName.EndsWith("Run", StringComparison.Ordinal))
                    {
                        methodRuns += record.GroupName == "StartedMethodRun" ? 1 : 0;
                        manualRuns += record.GroupName == "StartedManualRun" ? 1 : 0;
                        started = record.Time;
                    }
                    else if (started != null && record.GroupName.StartsWith("Ended", StringComparison.Ordinal) && record.GroupName.EndsWith("Run", StringComparison.Ordinal))
                    {
                        hours += (record.Time - started.Value).TotalHours;
                        started = null;
                    }
                }

                return new XElement("OperationalStatistics", new XAttribute("System", mSystem.SystemName), new XElement("MethodRuns", methodRuns),
                    new XElement("ManualRuns", manualRuns), new XElement("RunHours", Math.Round(hours, 3))).ToString(SaveOptions.DisableFormatting);
            }
        }
    }

    namespace PDC.InstrumentState
    {
        using System;
        using System.Collections;
        using System.Linq;
        using Common.Events.EventArguments;
        using Common.InstrumentState;
        using Common.Security;
        using Common.Session;
        using InstrumentSimulation;

        public class SimulatedInstrumentStateService : SPDC.InstrumentState.IInstrumentStateService
        {
            private readonly SimulatedInstrument mSystem;

            internal SimulatedInstrumentStateService(SimulatedInstrument system)
            {
                mSystem = system;
            }

            public string BlockName => mSystem.BlockName;

            public ICollection GetUnAcknowledgedAlerts(IConnection connection) => Unacknowledged(connection, AlertKind.Alert);
            public ICollection GetUnAcknowledgedErrors(IConnection connection) => Unacknowledged(connection, AlertKind.Error);
            public ICollection GetUnAcknowledgedUnicornErrors(IConnection connection) => Unacknowledged(connection, AlertKind.UnicornError);

            /// <summary>The state, stamped with the start of the current (or last) run, else with the time the state was entered.</summary>
            public Common.Data.SystemState GetSystemState(out DateTimeOffset timeStamp)
            {
                timeStamp = mSystem.RunStart ?? mSystem.StateTime;
                return (Common.Data.SystemState)Enum.Parse(typeof(Common.Data.SystemState), mSystem.State);
            }

            public int GetScoutingIndex(out DateTimeOffset timeStamp)
            {
                timeStamp = mSystem.RunStart ?? mSystem.StateTime;
                return mSystem.ScoutingIndex;
            }

            public Hashtable GetRunData(IConnection connection) => Values(connection, false);
            public Hashtable GetPictureData(IConnection connection) => Values(connection, true);

            internal static EventArgs ToEventArgs(AlertRecord alert)
            {
                switch (alert.Kind)
                {
                    case AlertKind.Alert:
                        return new AlertEventArgs { AlertID = alert.Id, AlertText = alert.Text, Acknowledged = alert.Acknowledged, TimeStamp = alert.Time, Type = (Common.Data.AlertTypeName)alert.Type };
                    case AlertKind.Error:
                        return new ErrorEventArgs { ErrorID = alert.Id, ErrorText = alert.Text, Acknowledged = alert.Acknowledged, TimeStamp = alert.Time, PauseAction = alert.PauseAction };
                    default:
                        return new UnciornErrorEventArgs { ErrorText = alert.Text, Acknowledged = alert.Acknowledged, TimeStamp = alert.Time };
                }
            }

            private ArrayList Unacknowledged(IConnection connection, AlertKind kind)
            {
                CheckConnection(connection);
                return new ArrayList(mSystem.Alerts.Where(a => a.Kind == kind && !a.Acknowledged).Select(ToEventArgs).ToArray());
            }

            private Hashtable Values(IConnection connection, bool picture)
            {
                CheckConnection(connection);
                var values = new Hashtable();
                foreach (DataDefinition definition in mSystem.Data.Where(d => d.IsPicture == picture))
                {
                    object value = mSystem.GetValue(definition.Id);
                    if (value != null)
                    {
                        values[definition.Id] = picture ? (object)new PictureDataItem { Value = new ArrayList { value } } : new RunDataItem { Value = new ArrayList { value } };
                    }
                }

                return values;
            }

            private void CheckConnection(IConnection connection)
            {
                if (!(connection is SimulatedConnection simulated) || !mSystem.Connections.Contains(simulated.Record))
                {
                    throw new UnauthorizedAccessException($"{connection?.UserName} is not connected to {mSystem.SystemName}.");
                }
            }
        }
    }

    namespace PDC.User
    {
        using Common.Data;
        using Common.DataContainers.User;
        using DMC.Data.KeyValue.Settingshandler;
        using InstrumentSimulation;

        /// <summary>User settings of the server's store; the application type names the program that asks.</summary>
        public class SimulatedUserService : IUserService
        {
            private readonly InstrumentServer mServer;

            internal SimulatedUserService(InstrumentServer server)
            {
                mServer = server;
            }

            public SettingsHandlerRecordSetIterator GetUserSettings(string settingIdentifier, string userName, ApplicationTypeName applicationTypeName)
            {
                object value = mServer.GetUserSetting(settingIdentifier, userName);
                return value == null ? new SettingsHandlerRecordSetIterator() : new SettingsHandlerRecordSetIterator(new UserSettingInfo(userName, value));
            }

            /// <summary>The setting's row of the user as a container to change and save; read from the database.</summary>
            public UserSettingContainer GetUserSettings(ApplicationTypeName applicationTypeName, string settingIdentifier, string userName)
            {
                CheckDatabase();
                object value = mServer.GetUserSetting(settingIdentifier, userName);
                return new UserSettingContainer(settingIdentifier, value == null ? null : new UserSettingInfo(userName, value));
            }

            public void SaveUserSettings(UserSettingContainer userSettings, bool global)
            {
                CheckDatabase();
                foreach (var row in userSettings.Rows)
                {
                    mServer.SetUserSetting(row.Key.Substring(0, row.Key.LastIndexOf('|')), row.Value.UserName, row.Value.UserSettingsValue);
                }
            }

            private void CheckDatabase()
            {
                if (!mServer.DatabaseAvailable)
                {
                    throw new Common.DMC.Exceptions.DatabaseException("The database is not available.");
                }
            }
        }
    }
}
