// Stands in for the UNICORN client's own session (UPDC) that UNICORN's default API factory holds (PDCAPIFactory.updcSession):
// its instrument service over all systems of the instrument server, its user service, the database (DMC) session with the
// data accessors of strategy definitions and its transactions, the user-setting and system containers and the database
// exceptions. Each answer is read from the simulated server (Simulation.cs); without the database link the database
// calls fail as UNICORN's do. Written once under GE.Healthcare.UNICORN.* and compiled a second time under Mimera.UNICORN.*.
namespace GE.Healthcare.UNICORN
{
    namespace Common.DMC.Exceptions
    {
        using System;

        public class DatabaseException : Exception
        {
            public DatabaseException(string message)
                : base(message)
            {
            }
        }

        public class NetworkFailureException : Exception
        {
            public NetworkFailureException(string message)
                : base(message)
            {
            }
        }
    }

    namespace Common.DataContainers.User
    {
        using System;
        using System.Collections.Generic;
        using System.Linq;
        using Common.Data;

        /// <summary>The value type of a setting stored as text (XML or other).</summary>
        public class Xml
        {
        }

        /// <summary>The rows of a user setting as read from the database; changed rows are stored with IUserService.SaveUserSettings.</summary>
        public class UserSettingContainer
        {
            internal UserSettingContainer(string settingIdentifier, UserSettingInfo row)
            {
                Rows = new Dictionary<string, UserSettingInfo>();
                if (row != null)
                {
                    Rows[settingIdentifier + "|" + row.UserName] = row;
                }
            }

            /// <summary>The rows by identifier and user.</summary>
            internal Dictionary<string, UserSettingInfo> Rows { get; }

            public UserSettingInfo GetUserSettings(string userName)
            {
                return Rows.Values.FirstOrDefault(r => r.UserName == userName);
            }

            public void SetUserSettingInDataContainer(string settingIdentifier, object value, Type valueType, string userName, object description, object defaultValue, ApplicationTypeName applicationTypeName)
            {
                Rows[settingIdentifier + "|" + userName] = new UserSettingInfo(userName, value);
            }
        }
    }

    namespace Common.DataContainers.Instrument
    {
        using System.Collections.Generic;
        using InstrumentSimulation;

        /// <summary>The systems the session may access.</summary>
        public class SystemContainer
        {
            private readonly List<SimulatedInstrument> mSystems;

            internal SystemContainer(List<SimulatedInstrument> systems)
            {
                mSystems = systems;
            }

            public ISystemIterator GetAllSystems() => new SystemIterator(mSystems, 0);
        }

        /// <summary>The instrument configurations, numbered as SystemIterator.InstrumentConfigurationID numbers them.</summary>
        public class InstrumentConfigurationDescContainer
        {
            private readonly List<SimulatedInstrument> mSystems;

            internal InstrumentConfigurationDescContainer(List<SimulatedInstrument> systems)
            {
                mSystems = systems;
            }

            public string GetStrategyNameByInstrumentConfiguration(int instrumentConfigurationId) => mSystems[instrumentConfigurationId - 1].StrategyName;
        }
    }

    namespace DMC.Entity
    {
        using System;
        using System.Collections.Specialized;
        using System.Linq;
        using Common.Strategy;
        using InstrumentSimulation;

        public interface ITransaction : IDisposable
        {
        }

        public interface ICurveDataInfoDataAccessor
        {
            StrategyDataInfo GetForStrategy(ITransaction transaction, string strategyName);
        }

        public interface IRunDataInfoDataAccessor
        {
            StrategyDataInfo GetForStrategy(ITransaction transaction, string strategyName);
        }

        public interface IPictureDataInfoDataAccessor
        {
            StrategyDataInfo GetForStrategy(ITransaction transaction, string strategyName);
        }

        /// <summary>The curve, run and picture data definitions of a strategy; none for a strategy no system has.</summary>
        public class StrategyDataInfo
        {
            private readonly SimulatedInstrument mSystem;

            internal StrategyDataInfo(SimulatedInstrument system)
            {
                mSystem = system;
            }

            public CurveDataDefinition[] GetCurveDataDefinitions(StringCollection excludedComponents) =>
                mSystem?.Curves.Where(c => !excludedComponents.Contains(c.Component)).Select(c => new CurveDataDefinition(c)).ToArray() ?? new CurveDataDefinition[0];

            public RunDataDefinition[] GetRunData(StringCollection excludedComponents) =>
                mSystem?.Data.Where(d => !d.IsPicture && !excludedComponents.Contains(d.Component)).Select(d => new RunDataDefinition(d)).ToArray() ?? new RunDataDefinition[0];

            public PictureDataDefinition[] GetPictureData(StringCollection excludedComponents) =>
                mSystem?.Data.Where(d => d.IsPicture && !excludedComponents.Contains(d.Component)).Select(d => new PictureDataDefinition(d)).ToArray() ?? new PictureDataDefinition[0];
        }

        /// <summary>Reads strategy definitions in a transaction; one accessor serves curve, run and picture data.</summary>
        public class SimulatedStrategyDataAccessor : ICurveDataInfoDataAccessor, IRunDataInfoDataAccessor, IPictureDataInfoDataAccessor
        {
            private readonly InstrumentServer mServer;

            internal SimulatedStrategyDataAccessor(InstrumentServer server)
            {
                mServer = server;
            }

            public StrategyDataInfo GetForStrategy(ITransaction transaction, string strategyName)
            {
                if (!((SimulatedTransaction)transaction).IsOpen || !mServer.DatabaseAvailable)
                {
                    throw new Common.DMC.Exceptions.DatabaseException("The transaction is closed or the database is not available.");
                }

                return new StrategyDataInfo(mServer.Systems.FirstOrDefault(s => s.StrategyName == strategyName));
            }
        }

        public class SimulatedTransaction : ITransaction
        {
            internal bool IsOpen { get; private set; } = true;

            public void Dispose()
            {
                IsOpen = false;
            }
        }
    }

    namespace DMC.Context
    {
        using System;
        using System.Linq;
        using DMC.Entity;
        using DMC.Record;
        using InstrumentSimulation;

        /// <summary>The database session of the server.</summary>
        public class SimulatedDatabaseSession : MarshalByRefObject, DMC.Session.ISession
        {
            private readonly InstrumentServer mServer;

            internal SimulatedDatabaseSession(InstrumentServer server)
            {
                mServer = server;
            }

            public bool CheckDatabaseConnection(int timeout)
            {
                return mServer.DatabaseAvailable;
            }

            public AuditTrailRecord[] GetAuditTrailRecords(string systemName, DateTimeOffset from, DateTimeOffset to)
            {
                return mServer.Systems.First(s => s.SystemName == systemName).AuditTrail
                    .Where(r => r.Time >= from && r.Time <= to)
                    .Select(r => new AuditTrailRecord { GroupName = r.GroupName, OccurredAtServer = r.Time, ComputerName = r.ComputerName, PerformedByName = r.UserName })
                    .ToArray();
            }

            public ICurveDataInfoDataAccessor GetCurveDataInfoDataAccessor() => new SimulatedStrategyDataAccessor(mServer);
            public IRunDataInfoDataAccessor GetRunDataInfoDataAccessor() => new SimulatedStrategyDataAccessor(mServer);
            public IPictureDataInfoDataAccessor GetPictureDataInfoDataAccessor() => new SimulatedStrategyDataAccessor(mServer);

            public ITransaction GetTransaction()
            {
                return mServer.DatabaseAvailable ? new SimulatedTransaction() : throw new Common.DMC.Exceptions.DatabaseException("The database is not available.");
            }
        }
    }

    namespace UPDC.Session
    {
        public interface ISession
        {
            bool HasDBConnection { get; }
            DMC.Session.ISession DmcSession { get; }
            UPDC.Instrument.IInstrumentService GetInstrumentService();
            PDC.User.IUserService GetUserService();
        }
    }

    namespace UPDC.Instrument
    {
        using System.Collections;
        using Common.DataContainers.Instrument;

        public interface IInstrumentService
        {
            /// <summary>The names of the systems.</summary>
            ICollection GetAllSystems(bool refresh);
            SystemContainer GetAllSystems();
            InstrumentConfigurationDescContainer GetAllInstrumentConfigurationDesc();
        }
    }

    namespace UPDC.Context
    {
        using System;
        using System.Collections;
        using System.Linq;
        using Common.DataContainers.Instrument;
        using InstrumentSimulation;

        /// <summary>The UNICORN client's session: all systems of the server, its database and user settings.</summary>
        public class SimulatedClientSession : MarshalByRefObject, UPDC.Session.ISession, UPDC.Instrument.IInstrumentService
        {
            private readonly InstrumentServer mServer;

            internal SimulatedClientSession(InstrumentServer server)
            {
                mServer = server;
            }

            public bool HasDBConnection => mServer.DatabaseAvailable;
            public DMC.Session.ISession DmcSession => new DMC.Context.SimulatedDatabaseSession(mServer);
            public UPDC.Instrument.IInstrumentService GetInstrumentService() => this;
            public PDC.User.IUserService GetUserService() => new PDC.User.SimulatedUserService(mServer);

            public ICollection GetAllSystems(bool refresh) => mServer.Systems.Select(s => s.SystemName).ToArray();
            public SystemContainer GetAllSystems() => new SystemContainer(mServer.Systems);
            public InstrumentConfigurationDescContainer GetAllInstrumentConfigurationDesc() => new InstrumentConfigurationDescContainer(mServer.Systems);
        }
    }
}
