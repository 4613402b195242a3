/*
 * Hosts a plugin that does its setup on a background thread once the host calls Initialize. It
 * gets the logging and extended APIs and waits for the extension and its database. It then loads
 * this instrument's settings from a stored JSON user setting and opens an authenticated HTTP
 * session. Last, it starts heartbeat, curve data and usage data publishers against the configured
 * server's REST endpoints. Each setup failure ends in one log entry rather than an exception to
 * the host. If the first connection fails, the setup thread blocks while a 60-second timer
 * retries, and Dispose stops the publishers and releases that thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Threading;
using Mimera.UNICORN.Security.Http;
using DashboardExtension.Code;
using DashboardExtension.Models;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;
using Newtonsoft.Json;
using UNICORNExtendedAPI;
using Timer = System.Timers.Timer;

namespace DashboardExtension
{
    /// <summary>
    /// Exported through MEF as an IUNICORNPlugin under the same contract string that ContractName
    /// returns.
    /// </summary>
    [Export("InstrumentServer_1.0", typeof(IUNICORNPlugin))]
    public class DashboardExtension : IPDCPlugin, IUNICORNPlugin, IDisposable
    {
        private const string CONTRACT_NAME = "InstrumentServer_1.0";
        private const string PLUGIN_NAME = "DashboardExtension";
        private const string SETTINGS_IDENTIFIER = "LSDashboard";
        private const string SETTINGS_USERNAME = "LSDashboardAdministrator";
        /// <summary>
        /// These three values together select the stored user setting whose text is the dashboard
        /// configuration JSON.
        /// </summary>
        private const ApplicationTypeName SETTINGS_APPLICATION_TYPE_NAME = ApplicationTypeName.InstrumentServer;

        private IUNICORNExtendedAPI mExtendedAPI;
        private GlobalConfiguration mGlobalConfiguration;
        private InstrumentConfiguration mInstrumentConfiguration;
        private IHttpClientSupport httpClientSupport;
        private HeartbeatManager heartbeatManager;
        private CurveDataManager curveDataManager;
        private UsageDataManager usageDataManager;
        private ILogTextMessageAPI mLogger;
        /// <summary>
        /// Counts 401 retry failures that fall outside the quiet window. A reconnect notice is
        /// logged only when its value before the increment is a multiple of 120.
        /// </summary>
        private int mNoLoggingExtension;
        /// <summary>
        /// Length in seconds of the quiet window during which a repeated connection failure text is
        /// not logged again.
        /// </summary>
        private const int WEB_EXCEPTION_NO_LOGGING_TIME_SPAN = 60;
        private AuditLogger mAuditLogger;

        /// <summary>
        /// Remembers connection failure texts already logged, and also serves as the lock object
        /// that keeps retry handlers from overlapping.
        /// </summary>
        private readonly HashSet<string> mWebExceptionMessageFilter = new HashSet<string>();
        /// <summary>
        /// Starts one full window in the past, so the quiet window counts as already expired until
        /// the first failure stamps it.
        /// </summary>
        private DateTime mWebExceptionTimeStamp = DateTime.Now.AddSeconds(-WEB_EXCEPTION_NO_LOGGING_TIME_SPAN);
        /// <summary>
        /// Drives connection retries after a failed first connect. Dispose sets it to null, and
        /// SetupSession reads that null as the signal to stop.
        /// </summary>
        private Timer mResendTimer = new Timer();
        /// <summary>
        /// Starts unsignaled and holds the setup thread in SetupSession until a retry connects or
        /// Dispose releases it.
        /// </summary>
        private readonly ManualResetEvent mre = new ManualResetEvent(false);
        /// <summary>
        /// Scheme used for every REST URL built below.
        /// </summary>
        private string mHttpProtocol = "https";


        public DashboardExtension()
        {
        }


        public string ContractName => CONTRACT_NAME;
        public string PluginName => PLUGIN_NAME;


        /// <summary>
        /// Returns this instance cast to the requested type, or null when the class does not
        /// implement that type.
        /// </summary>
        public TPluginType GetTypedPlugin<TPluginType>() where TPluginType : class, IPDCPlugin
        {
            return this as TPluginType;
        }

        /// <summary>
        /// Setup may wait up to two minutes twice, sleep a minute and block until a connection
        /// succeeds, so it runs on its own thread and Initialize returns at once.
        /// </summary>
        public void Initialize()
        {
            var th = new Thread(InitializeSetup);
            th.Start();
        }

        /// <summary>
        /// Polls once a second, up to 120 times (about two minutes), until both the extension and
        /// its database report ready. If they never do, it throws, and InitializeSetup logs that as
        /// an error.
        /// </summary>
        private void WaitForUNICORNExtension()
        {
            for (var i = 0; i < 120; i++)
            {
                if (mExtendedAPI.IsUNICORNExtensionReady() && mExtendedAPI.IsDatabaseAvailable())
                    return;
                Thread.Sleep(1000);
            }

            throw new Exception("UNICORN Extended API not ready");
        }

        private void InitializeSetup()
        {
            // Order matters: the logger must exist before anything is logged, configuration
            // supplies the address and credentials the session needs, and every publisher shares
            // the session's client.
            try
            {
                SetupAPI();
                WaitForUNICORNExtension();
                SetupConfiguration();
                SetupSSL();
                SetupSession();
                Thread.Sleep(60000);
                SetupInstrumentHeartbeat();
                SetupCurveDataBeat();
                SetupUsageDataBeat();

                // Logging is null-conditional throughout because SetupAPI may fail before the
                // logger is assigned, and then nothing is logged.
                mLogger?.LogWarningToUNICORNLog("Dashboard Extension is successfully initialized.");
            }
            catch (IndexOutOfRangeException)
            {
                var msg =
                    "Dashboard Extension not initialized due to missing configuration data file. Use the My Instruments dashboard configuration tool [Administration] to configure it.";
                mLogger?.LogWarningToUNICORNLog(msg);
            }
            catch (WebException)
            {
                var msg =
                    "Dashboard Extension not initialized. Reason: Unable to connect to the remote server. Please, use the My Instruments dashboard configuration tool [Administration] to re-configure General Configuration.";
                mLogger?.LogWarningToUNICORNLog(msg);
            }
            catch (InstrumentNotEnabledException e)
            {
                var msg = "Dashboard Extension not initialized. Reason: " + e.Message;
                mLogger?.LogWarningToUNICORNLog(msg);
            }
            catch (NoMatchingConfigurationException e)
            {
                var msg = "Dashboard Extension not initialized. Reason: " + e.Message;
                mLogger?.LogWarningToUNICORNLog(msg);
            }
            catch (MissingCredentialsException e)
            {
                var msg = "Dashboard Extension not initialized. Reason: " + e.Message;
                mLogger?.LogWarningToUNICORNLog(msg);
            }
            catch (UriFormatException e)
            {
                var msg = "Dashboard Extension not initialized. Reason: " + e.Message;
                mLogger?.LogWarningToUNICORNLog(msg);
            }
            catch (Exception e)
            {
                var msg = "Dashboard Extension not initialized. Reason: " + e.Message;
                mLogger?.LogErrorToUNICORNLog(msg,e);
            }
        }

        /// <summary>
        /// The logger comes from the plugin API factory and also feeds the AuditLogger. The
        /// extended API factory is looked up by name, and polled for if it is not yet registered.
        /// </summary>
        private void SetupAPI()
        {
            var pluginAPIFactory = (IPluginAPIFactory)AbstractAPIFactory.UniqueInstance.GetAPIFactory();
            if (pluginAPIFactory == null)
            {
                throw new Exception("No API Factory found");
            }

            mLogger = pluginAPIFactory.GetAPIImplementation<ILogTextMessageAPI>(this);
            if (mLogger == null)
            {
                throw new Exception("Unable to retrieve the Logger from the API factory");
            }

            mAuditLogger = new AuditLogger(mLogger);

            var apiFactory = AbstractAPIFactory.UniqueInstance.GetAPIFactory("UNICORNExtendedAPIFactory");
            if (apiFactory == null)
            {
                apiFactory = WaitForApi();
            }

            mExtendedAPI = apiFactory.GetAPIImplementation<IUNICORNExtendedAPI>();
            if (mExtendedAPI == null)
            {
                throw new Exception("Unable to retrieve the IUNICORNExtendedAPI. Is the correct UNICORN Extension enabled?");
            }
        }

        /// <summary>
        /// Uses the same polling pattern as WaitForUNICORNExtension: 120 attempts one second apart,
        /// then it throws.
        /// </summary>
        private static IAPIFactory WaitForApi()
        {
            IAPIFactory apiFactory = null;
            for (var i = 0; i < 120; i++)
            {
                apiFactory = AbstractAPIFactory.UniqueInstance.GetAPIFactory("UNICORNExtendedAPIFactory");
                if (apiFactory != null)
                    return apiFactory;
                Thread.Sleep(1000);
            }

            throw new Exception("Unable to retrieve the UNICORNExtendedAPIFactory. Is the correct UNICORN Extension enabled?");
        }


        /// <summary>
        /// Deserializes the stored setting text into Configuration and keeps its global part. It
        /// then takes the first instrument entry whose Name equals the system name exactly, so a
        /// later entry with the same name is never read.
        /// </summary>
        private void SetupConfiguration()
        {
            var mSettings = mExtendedAPI.GetUserSettingValue(SETTINGS_IDENTIFIER, SETTINGS_USERNAME, SETTINGS_APPLICATION_TYPE_NAME);
            if (mSettings == null)
            {
                throw new Exception("No configuration found for Dashboard Extension.");
            }

            var configuration = JsonConvert.DeserializeObject<Models.Configuration>(mSettings.ToString());

            mGlobalConfiguration = configuration.Global;

            var systemName = mExtendedAPI.GetSystemName();

            foreach (var instrumentConfiguration in configuration.Instruments)
            {
                if (instrumentConfiguration.Name == systemName)
                {
                    mInstrumentConfiguration = instrumentConfiguration;

                    // A matching but disabled entry stops setup with a warning instead of falling
                    // through to later entries.
                    if (!mInstrumentConfiguration.IsEnabled)
                    {
                        throw new InstrumentNotEnabledException("Configuration for Dashboard Extension indicates that it shall not be enabled: "
                                                                + systemName);
                    }

                    return;
                }
            }

            throw new NoMatchingConfigurationException("No configuration found for Dashboard Extension matching instrument: "
                                                       + systemName);
        }

        private void SetupSSL()
        {
            // Accepts a server certificate only when the SSL policy check reported no errors.
            ServicePointManager.ServerCertificateValidationCallback +=
                delegate (object sender, System.Security.Cryptography.X509Certificates.X509Certificate cert, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors) { return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None; };
        }

        private void SetupSession()
        {
            // Null and empty credentials are both rejected, and both are set to empty strings
            // before the warning is raised.
            if (mGlobalConfiguration.Uid == null ||
                mGlobalConfiguration.Pwd == null ||
                mGlobalConfiguration.Uid == string.Empty ||
                mGlobalConfiguration.Pwd == string.Empty)
            {
                mGlobalConfiguration.Uid = "";
                mGlobalConfiguration.Pwd = "";
                throw new MissingCredentialsException("Please, use the My Instruments dashboard configuration tool [Administration] to re-configure General Configuration (Username/Password).");
            }

            var httpProtocol = mHttpProtocol;
            var address = mGlobalConfiguration.Address;
            var port = mGlobalConfiguration.Port;
            var uid = mGlobalConfiguration.Uid;
            var pwd = mGlobalConfiguration.Pwd;

            // Each endpoint is the scheme, then address:port, then rest/getdigest,
            // rest/authenticate or rest/killsession.
            httpClientSupport =
                new HttpClientSupport(uid, pwd, $"{httpProtocol}://{address}:{port}/rest/getdigest",
                    $"{httpProtocol}://{address}:{port}/rest/authenticate", $"{httpProtocol}://{address}:{port}/rest/killsession", mAuditLogger);

            try
            {
                httpClientSupport.Connect();
                // A successful connect clears the audit filter, so messages suppressed during
                // earlier attempts can be logged again.
                mAuditLogger.Clear();
            }
            catch (WebException e)
            {
                var msg =  "Unable to connect to the My Instruments dashboard." +  Environment.NewLine +
                          "Please, use the My Instruments dashboard configuration tool [Administration] to validate General Configuration." + Environment.NewLine + 
                          "Details:" + e.Message;
                mLogger.LogErrorToUNICORNLog(msg);
                // Retry failures use a shorter text without the configuration hint, so the first
                // of them is still logged.
                mWebExceptionMessageFilter.Add(msg);

                // The timer raises Elapsed every 60 seconds until a retry succeeds and disables
                // it.
                mResendTimer.Elapsed += ReSendTimerOnElapsed;
                // Set the Interval to 60 seconds.
                mResendTimer.Interval = 60 * 1000;
                mResendTimer.Enabled = true;
                // Blocks this setup thread. ReSendTimerOnElapsed sets the event after a successful
                // connect, and Dispose sets it after setting the timer to null.
                mre.WaitOne();
                // A null timer means Dispose woke the wait, so setup aborts instead of creating
                // publishers.
                if (mResendTimer == null)
                {
                    throw new ObjectDisposedException(PLUGIN_NAME);
                }
            }
        }

        /// <summary>
        /// Retries the connection. On success it stops the timer, releases the waiting setup thread
        /// and clears the audit filter. On failure, a new text is logged once and stamped. A
        /// repeated text is reconsidered only after the quiet window; that restamps it and, for a
        /// 401 response, logs a reconnect notice on the 1st, 121st, 241st such occasion and so on.
        /// </summary>
        private void ReSendTimerOnElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // the timer fires again while a slow connect still runs: one handler at a time
            lock (mWebExceptionMessageFilter)
            {
                try 
                {
                    httpClientSupport.Connect();
                    mResendTimer.Enabled = false;
                    mre.Set();
                    mAuditLogger.Clear();
                }
                catch (WebException we)
                {
                    var msg = "Unable to connect to the My Instruments dashboard." + Environment.NewLine +
                              "Details:" + we.Message;

                    if (!mWebExceptionMessageFilter.Contains(msg))
                    {
                        mLogger.LogErrorToUNICORNLog(msg);
                        mWebExceptionTimeStamp = DateTime.Now;
                        mWebExceptionMessageFilter.Add(msg);
                    }
                    else if (mWebExceptionTimeStamp.AddSeconds(WEB_EXCEPTION_NO_LOGGING_TIME_SPAN) < DateTime.Now)
                    {
                        mWebExceptionTimeStamp = DateTime.Now;
                        // Failures with no HTTP response, or with a status other than 401, only
                        // restart the quiet window here.
                        if (we.Response is HttpWebResponse response)
                        {
                            if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                if (mNoLoggingExtension++ % 120 == 0)
                                {
                                    mLogger.LogErrorToUNICORNLog("Reconnecting to My Instruments dashboard");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the instrument description sent with each heartbeat from the instrument
        /// information and this instrument's configuration. It then hands that description, with
        /// the shared HTTP client, to a HeartbeatManager that posts to /rest/INSTRUMENT/{serial
        /// number}.
        /// </summary>
        private void SetupInstrumentHeartbeat()
        {
            var httpProtocol = mHttpProtocol;
            var address = mGlobalConfiguration.Address;
            var port = mGlobalConfiguration.Port;
            var heartbeatInterval = mInstrumentConfiguration.HeartbeatInterval;
            var instrumentInformation = mExtendedAPI.GetInstrumentInformation();

            var instrument = new Models.Instrument
            {
                Id = instrumentInformation.SerialNumber,
                Type = instrumentInformation.SystemType,
                Name = instrumentInformation.SystemName,
                Location = mInstrumentConfiguration.Location,
                Group = mInstrumentConfiguration.Group,
                Image = GetImage(instrumentInformation.SystemType),
                Users = new List<User>(),
                Alerts = new List<Alert>(),

                RunData = new List<RunData>(),
                RemoteControl = mInstrumentConfiguration.RemoteControl,
            };

            // A missing run data setting becomes an empty string so the manager still gets a
            // value, and the gap is reported as a warning.
            if (mInstrumentConfiguration.Rundata == null)
            {
                mInstrumentConfiguration.Rundata = "";
                var msg = mInstrumentConfiguration.Name + " can not send run data to My Instruments dashboard due to missing run data configuration. Please, use the My Instruments dashboard configuration tool [Administration] to configure run data for " + mInstrumentConfiguration.Name + ".";
                mLogger?.LogWarningToUNICORNLog(msg);
            }

            heartbeatManager = new HeartbeatManager(new GatewayPublisher<Models.Instrument>($"{httpProtocol}://{address}:{port}/rest/INSTRUMENT/{instrument.Id}", httpClientSupport, mLogger, mAuditLogger),
                mExtendedAPI, mLogger, heartbeatInterval, instrument,
                mInstrumentConfiguration.Rundata);
        }

        /// <summary>
        /// Parses the configured curve list into IDs and creates a CurveDataManager that publishes
        /// to the instrument's RUNCURVE endpoint. An empty or unparsable list yields no IDs.
        /// </summary>
        private void SetupCurveDataBeat()
        {
            var httpProtocol = mHttpProtocol;
            var address = mGlobalConfiguration.Address;
            var port = mGlobalConfiguration.Port;
            var curveDataInterval = mInstrumentConfiguration.CurveDataInterval;
            var instrumentId = mExtendedAPI.GetInstrumentInformation().SerialNumber;
            var isCurveTimeUnit = mInstrumentConfiguration.IsCurveTimeUnit;
            var curveIds = GetListOfCurves(mInstrumentConfiguration.Curves);
            var maxCurveCoordinates = mInstrumentConfiguration.MaxCurveCoordinates;

            curveDataManager = new CurveDataManager(new GatewayPublisher<List<CurveDataItem>>($"{httpProtocol}://{address}:{port}/rest/INSTRUMENT/{instrumentId}/RUNCURVE", httpClientSupport, mLogger, mAuditLogger),
                mExtendedAPI, mLogger, curveDataInterval,
                instrumentId, curveIds, isCurveTimeUnit, maxCurveCoordinates);
        }

        /// <summary>
        /// Creates a UsageDataManager with a fresh UsageData for this serial number, publishing to
        /// the instrument's USAGEDATA endpoint.
        /// </summary>
        private void SetupUsageDataBeat()
        {
            var httpProtocol = mHttpProtocol;
            var address = mGlobalConfiguration.Address;
            var port = mGlobalConfiguration.Port;
            var usageDataInterval = mInstrumentConfiguration.UsageDataInterval;
            var instrumentId = mExtendedAPI.GetInstrumentInformation().SerialNumber;
            var usageData = new UsageData(instrumentId);

            usageDataManager = new UsageDataManager(new GatewayPublisher<UsageData>($"{httpProtocol}://{address}:{port}/rest/INSTRUMENT/{instrumentId}/USAGEDATA", httpClientSupport, mLogger, mAuditLogger),
                mExtendedAPI, mLogger, usageDataInterval, instrumentId, usageData);
        }



        /// <summary>
        /// On the finalizer path, Dispose(false) only closes the wait event and leaves the managed
        /// members alone.
        /// </summary>
        ~DashboardExtension()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Managers are disposed and set to null, so a second Dispose skips them. The timer is set
        /// to null before the event is set, so a setup thread woken here sees the null and aborts.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                heartbeatManager?.Dispose();
                heartbeatManager = null;
                usageDataManager?.Dispose();
                usageDataManager = null;
                curveDataManager?.Dispose();
                curveDataManager = null;
                if (mResendTimer != null)
                {
                    mResendTimer.Dispose();
                    mResendTimer = null;
                    // ends an initialization still waiting for its first connection
                    mre.Set();
                }
            }
            mre.Close();
            mre.Dispose();
        }



        /// <summary>
        /// Maps a system type to an image name. Å, Ä and Ö, in either case, are first replaced by
        /// plain letters, then the first matching prefix wins, compared without regard to case. For
        /// example "WAVE 25" gives "Wave", while "Åbc" matches nothing and is returned as "Abc".
        /// </summary>
        private static string GetImage(string systemType)
        {
            systemType = systemType.Replace("Å", "A").Replace("Ä", "A").Replace("Ö", "O").Replace("å", "a")
                .Replace("ä", "a").Replace("ö", "o");
            if (systemType.ToLower().StartsWith("akta avant", true,
                    CultureInfo.InvariantCulture))
                return "Avant";
            if (systemType.ToLower().StartsWith("akta pure", true,
                    CultureInfo.InvariantCulture))
                return "Pure";
            if (systemType.ToLower().StartsWith("wave", true,
                    CultureInfo.InvariantCulture))
                return "Wave";
            if (systemType.ToLower().StartsWith("uniflux", true,
                    CultureInfo.InvariantCulture))
                return "Uniflux";
            if (systemType.ToLower().StartsWith("readyflux", true,
                    CultureInfo.InvariantCulture))
                return "Readyflux";

            return systemType;
        }
        /// <summary>
        /// Splits on commas, trims each part and keeps the parts that parse as integers, in order,
        /// so "1, 2,x,3" gives [1, 2, 3]. Null is treated as an empty string, whose single empty
        /// part fails to parse, so the result is an empty list.
        /// </summary>
        private static List<int> GetListOfCurves(string curvesToUse)
        {
            var results = new List<int>();
            foreach (var s in (curvesToUse ?? string.Empty).Split(','))
            {
                try
                {
                    var curveId = Convert.ToInt32(s.Trim());
                    results.Add(curveId);
                }
                catch (FormatException)
                {
                    // do nothing, the string could not be converted, ignore, and check next
                }
            }

            return results;
        }
    }
}
