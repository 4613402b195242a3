// Stands in for the UNICORN instrument server and the instruments (systems) it controls: an in-memory simulation whose
// state - system state, runs with their accumulated curves, run and picture data, alerts, connections, audit trail,
// the database link, user settings, the UNICORN log, the composed plug-ins and their menu overrides - changes only when
// a host program or a test drives it. The session and services in Family/ read it; PluginAPI.cs hands out its log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;

namespace InstrumentSimulation
{
    /// <summary>The instrument server: its systems, database link, user settings and log.</summary>
    public class InstrumentServer
    {
        /// <summary>Where plug-ins reach the session handler (in-process here).</summary>
        public const string SessionHandlerUri = "tcp://localhost:40501/SessionHandler";

        private static InstrumentServer sPublished;
        private readonly Dictionary<string, object> mSettings = new Dictionary<string, object>();
        private readonly List<string> mLogLines = new List<string>();

        public InstrumentServer(Version version, params SimulatedInstrument[] systems)
        {
            Version = version;
            Systems = new List<SimulatedInstrument>(systems);
        }

        /// <summary>The UNICORN version the server stands for.</summary>
        public Version Version { get; }

        public List<SimulatedInstrument> Systems { get; }

        /// <summary>The user, session and access group the server's own session runs as.</summary>
        public string ServiceUser { get; set; } = "InstrumentServer";
        public string SessionId { get; } = Guid.NewGuid().ToString();
        public string AccessGroup { get; set; } = "Administrators";

        public string DatabaseName { get; set; } = "UNICORN";
        public bool DatabaseAvailable { get; private set; } = true;

        /// <summary>The plug-ins UNICORN has composed, and the GUI override XML each has set, by plug-in name.</summary>
        public List<IUNICORNPlugin> Plugins { get; } = new List<IUNICORNPlugin>();
        public Dictionary<string, string> GuiOverrides { get; } = new Dictionary<string, string>();

        /// <summary>Folder of the UNICORN log file; null keeps the log in memory only.</summary>
        public string LogPath { get; set; }

        public string[] LogLines
        {
            get { lock (mLogLines) return mLogLines.ToArray(); }
        }

        /// <summary>Raised with each line written to the UNICORN log.</summary>
        public event Action<string> Logged;

        /// <summary>Makes this server the one plug-ins reach at <see cref="SessionHandlerUri"/> and sets UNICORN's default API factory.</summary>
        public void Publish()
        {
            sPublished = this;
            AbstractAPIFactory.UniqueInstance.DefaultFactory = new PDCAPIFactory(this);
        }

        /// <summary>The published server listening at the address, or null.</summary>
        public static InstrumentServer Find(string uri)
        {
            return string.Equals(uri, SessionHandlerUri, StringComparison.OrdinalIgnoreCase) ? sPublished : null;
        }

        public void SetDatabaseAvailable(bool available)
        {
            DatabaseAvailable = available;
            foreach (SimulatedInstrument system in Systems)
            {
                system.Raise("Database", available);
            }
        }

        /// <summary>File the user settings are kept in as UNICORN's database keeps them across starts; null keeps them in memory only.</summary>
        public string SettingsFile { get; set; }

        /// <summary>A user setting; settings are kept per identifier and user.</summary>
        public object GetUserSetting(string identifier, string userName)
        {
            lock (mSettings)
            {
                if (SettingsFile != null && File.Exists(SettingsFile))
                {
                    mSettings.Clear();
                    XElement.Load(SettingsFile).Elements().ToList().ForEach(e => mSettings[(string)e.Attribute("Key")] = e.Value);
                }

                return mSettings.TryGetValue(identifier + "|" + userName, out object value) ? value : null;
            }
        }

        public void SetUserSetting(string identifier, string userName, object value)
        {
            lock (mSettings)
            {
                GetUserSetting(identifier, userName);
                mSettings[identifier + "|" + userName] = value;
                if (SettingsFile != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
                    new XElement("UserSettings", mSettings.Select(s => new XElement("Setting", new XAttribute("Key", s.Key), s.Value))).Save(SettingsFile);
                }
            }
        }

        public void Log(string level, string source, string message, Exception exception)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} [{source}] {message}";
            for (Exception inner = exception; inner != null; inner = inner.InnerException)
            {
                line += $" | {inner.GetType().Name}: {inner.Message}";
            }

            lock (mLogLines)
            {
                mLogLines.Add(line);
                if (LogPath != null)
                {
                    Directory.CreateDirectory(LogPath);
                    File.AppendAllText(Path.Combine(LogPath, "UNICORN.log"), line + Environment.NewLine);
                }
            }

            Logged?.Invoke(line);
        }
    }

    /// <summary>One instrument system: its configuration, what it is doing and what it has recorded.</summary>
    public class SimulatedInstrument
    {
        /// <summary>Units of retention time and volume; curve times are kept in minutes.</summary>
        public const string TimeUnit = "min";
        public const string VolumeUnit = "ml";

        private readonly object mLock = new object();
        private readonly Dictionary<int, object> mValues = new Dictionary<int, object>();
        private readonly Dictionary<int, List<float[]>> mCurvePoints = new Dictionary<int, List<float[]>>();
        private readonly List<AlertRecord> mAlerts = new List<AlertRecord>();
        private readonly List<ConnectionRecord> mConnections = new List<ConnectionRecord>();
        private readonly List<AuditRecord> mAuditTrail = new List<AuditRecord>();

        public SimulatedInstrument(string systemName)
        {
            SystemName = systemName;
            ComputerName = Environment.MachineName;
            State = "Idle";
            StateTime = DateTimeOffset.Now;
        }

        #region Configuration

        public string SystemName { get; }
        public string ComputerName { get; set; }
        public string SerialNumber { get; set; }
        public string ConfigurationName { get; set; }
        public string StrategyName { get; set; }
        public string StrategyNotes { get; set; }
        public bool HasVID { get; set; }
        public List<string> ExcludedComponents { get; } = new List<string>();
        public List<CurveDefinition> Curves { get; } = new List<CurveDefinition>();
        public List<DataDefinition> Data { get; } = new List<DataDefinition>();

        #endregion

        #region State

        public string State { get; private set; }
        public DateTimeOffset StateTime { get; private set; }
        public string MethodName { get; private set; } = string.Empty;
        public string BlockName { get; set; } = string.Empty;
        public int ScoutingIndex { get; set; }
        public bool ControlledShutDown { get; private set; }
        /// <summary>Calls to the instrument service fail, as while the instrument server cannot be reached.</summary>
        public bool ServiceUnreachable { get; set; }
        public DateTimeOffset? RunStart { get; private set; }
        public bool ManualRun { get; private set; }

        /// <summary>Flow in ml/min; curve volumes accumulate with it.</summary>
        public float Flow { get; set; } = 1f;

        public AlertRecord[] Alerts
        {
            get { lock (mLock) return mAlerts.ToArray(); }
        }

        public ConnectionRecord[] Connections
        {
            get { lock (mLock) return mConnections.ToArray(); }
        }

        public AuditRecord[] AuditTrail
        {
            get { lock (mLock) return mAuditTrail.ToArray(); }
        }

        /// <summary>Raised with a kind (State, NewRun, Database, Alive, Error) and its argument when the instrument changes.</summary>
        public event Action<string, object> Raised;

        #endregion

        #region Driving

        public void Raise(string kind, object argument)
        {
            Raised?.Invoke(kind, argument);
        }

        public void SetState(string state)
        {
            State = state;
            StateTime = DateTimeOffset.Now;
            Raise("State", state);
        }

        /// <summary>The instrument is available, or in a controlled shut-down; the server reports it with its alive signal.</summary>
        public void SetAvailable(bool available)
        {
            ControlledShutDown = !available;
            Raise("Alive", available);
        }

        public void StartSession()
        {
            Audit("SystemSessionStarted", DateTimeOffset.Now, Environment.UserName);
        }

        public void EndSession()
        {
            Audit("SystemSessionEnded", DateTimeOffset.Now, Environment.UserName);
        }

        public void StartRun(string methodName, bool manual)
        {
            DateTimeOffset now = DateTimeOffset.Now;
            lock (mLock)
            {
                MethodName = methodName;
                RunStart = now;
                ManualRun = manual;
                mCurvePoints.Clear();
            }

            Audit(manual ? "StartedManualRun" : "StartedMethodRun", now, Environment.UserName);
            Raise("NewRun", methodName);
            SetState(manual ? "ManualRun" : "Running");
        }

        public void EndRun()
        {
            if (RunStart == null || State == "Idle")
            {
                throw new InvalidOperationException("No run is going on.");
            }

            Audit(ManualRun ? "EndedManualRun" : "EndedMethodRun", DateTimeOffset.Now, Environment.UserName);
            SetState("Idle");
        }

        /// <summary>Appends points to a curve of the current run, one scan interval apart, the volume growing with the flow.</summary>
        public void AddCurvePoints(int curveId, params float[] amplitudes)
        {
            CurveDefinition curve = Curves.First(c => c.Id == curveId);
            lock (mLock)
            {
                if (RunStart == null)
                {
                    throw new InvalidOperationException("No run has started.");
                }

                if (!mCurvePoints.TryGetValue(curveId, out List<float[]> points))
                {
                    mCurvePoints[curveId] = points = new List<float[]>();
                }

                foreach (float amplitude in amplitudes)
                {
                    float volume = points.Count == 0 ? 0f : points[points.Count - 1][1] + Flow * curve.ScanInterval / 60f;
                    points.Add(new[] { amplitude, volume });
                }
            }
        }

        /// <summary>The current run's curve: minutes between points, amplitudes and volumes; false when no run has started.</summary>
        public bool GetAccumulatedCurve(int curveId, out float deltaTime, out float[] amplitudes, out float[] volumes)
        {
            CurveDefinition curve = Curves.First(c => c.Id == curveId);
            deltaTime = curve.ScanInterval / 60f;
            lock (mLock)
            {
                mCurvePoints.TryGetValue(curveId, out List<float[]> points);
                points = points ?? new List<float[]>();
                amplitudes = RunStart == null ? null : points.Select(p => p[0]).ToArray();
                volumes = RunStart == null ? null : points.Select(p => p[1]).ToArray();
                return RunStart != null;
            }
        }

        /// <summary>Sets a run or picture data value (float for analog data, the index of its text for digital data).</summary>
        public void SetValue(int dataId, object value)
        {
            lock (mLock) mValues[dataId] = value;
        }

        public object GetValue(int dataId)
        {
            lock (mLock) return mValues.TryGetValue(dataId, out object value) ? value : null;
        }

        public AlertRecord RaiseAlert(AlertKind kind, int type, string text, bool pauseAction)
        {
            AlertRecord alert;
            lock (mLock)
            {
                alert = new AlertRecord(kind, mAlerts.Count + 1, type, text, pauseAction, DateTimeOffset.Now);
                mAlerts.Add(alert);
            }

            if (kind == AlertKind.Error)
            {
                Raise("Error", alert);
            }

            return alert;
        }

        public void AcknowledgeAlerts()
        {
            lock (mLock) mAlerts.ForEach(a => a.Acknowledged = true);
        }

        public ConnectionRecord Connect(string userName, string computerName, string status)
        {
            var connection = new ConnectionRecord(userName, computerName, status);
            lock (mLock) mConnections.Add(connection);
            return connection;
        }

        public void Disconnect(string userName)
        {
            lock (mLock) mConnections.RemoveAll(c => c.UserName == userName);
        }

        public void Audit(string groupName, DateTimeOffset time, string userName)
        {
            lock (mLock) mAuditTrail.Add(new AuditRecord(groupName, time, userName, ComputerName));
        }

        #endregion
    }

    /// <summary>A trend curve of the strategy, by its SAC id.</summary>
    public class CurveDefinition
    {
        public int Id { get; set; }
        public int CurveNo { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public int Decimals { get; set; }
        /// <summary>Seconds between two points.</summary>
        public float ScanInterval { get; set; } = 1f;
        public bool IsAnalog { get; set; } = true;
        public string Component { get; set; }
    }

    /// <summary>A run data or picture data item of the strategy, by its strategy id.</summary>
    public class DataDefinition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public int Decimals { get; set; }
        public bool IsPicture { get; set; }
        /// <summary>Texts of a digital item's values; null for an analog item.</summary>
        public string[] Texts { get; set; }
        public string Component { get; set; }
        public bool IsAnalog => Texts == null;
    }

    public enum AlertKind
    {
        Alert,
        Error,
        UnicornError
    }

    public class AlertRecord
    {
        public AlertRecord(AlertKind kind, int id, int type, string text, bool pauseAction, DateTimeOffset time)
        {
            Kind = kind;
            Id = id;
            Type = type;
            Text = text;
            PauseAction = pauseAction;
            Time = time;
        }

        public AlertKind Kind { get; }
        public int Id { get; }
        /// <summary>Warning, Alarm or Error (0, 1, 2) for an alert.</summary>
        public int Type { get; }
        public string Text { get; }
        public bool PauseAction { get; }
        public DateTimeOffset Time { get; }
        public bool Acknowledged { get; set; }
    }

    public class ConnectionRecord
    {
        public ConnectionRecord(string userName, string computerName, string status)
        {
            UserName = userName;
            ComputerName = computerName;
            Status = status;
        }

        public string UserName { get; }
        public string ComputerName { get; }
        public string Status { get; }
    }

    public class AuditRecord
    {
        public AuditRecord(string groupName, DateTimeOffset time, string userName, string computerName)
        {
            GroupName = groupName;
            Time = time;
            UserName = userName;
            ComputerName = computerName;
        }

        public string GroupName { get; }
        public DateTimeOffset Time { get; }
        public string UserName { get; }
        public string ComputerName { get; }
    }
}
