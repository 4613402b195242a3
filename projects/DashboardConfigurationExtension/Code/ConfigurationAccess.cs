/*
 * Reads and writes the dashboard settings as a single JSON string held by the extended
 * configuration API. LoadConfiguration takes the stored string, or builds default settings when
 * nothing is stored. It then appends a disabled default entry for each system that the API reports
 * and the configuration does not yet name. StoreConfiguration serializes the whole object back.
 * Load failures are rethrown wrapped in ConfigurationException, while store failures are shown to
 * the user in a message box and are not passed to the caller.
 */
using System.Windows.Forms;
using DashboardConfigurationExtendedAPI;
using GE.Healthcare.UNICORN.PluginAPI;
using DashboardConfigurationExtension.Models;
using System;
using Newtonsoft.Json;
using System.Linq;

namespace DashboardConfigurationExtension.Code
{
    public class ConfigurationAccess
    {
        private readonly ILogTextMessageAPI mLogger;
        private readonly IDashboardConfigurationExtendedAPI mConfigurationAPI;

        public ConfigurationAccess(ILogTextMessageAPI logger , IDashboardConfigurationExtendedAPI api)
        {
            mLogger = logger;
            mConfigurationAPI = api;
        }

        public Configuration LoadConfiguration()
        {
            try
            {
                Configuration config;

                object storedConfiguration = mConfigurationAPI.GetUserSettings();
                // A null result or one whose text is empty counts as no saved settings, so
                // defaults are built instead of deserializing.
                if (storedConfiguration == null || storedConfiguration.ToString() == string.Empty)
                {
                    config = CreateNewConfiguration();
                }
                else
                {
                    config = JsonConvert.DeserializeObject<Configuration>(storedConfiguration.ToString());
                }

                // Matching is by exact Name, so a stored instrument keeps its saved values and
                // only unknown names get defaults. For example, stored A and B with systems A, B
                // and C give A and B unchanged plus a new C. Each system entry is cast to string,
                // and a failed cast is reported as a load failure.
                foreach (var instrumentName in mConfigurationAPI.GetAllSystems())
                {
                    if (!config.Instruments.Any(x => x.Name == (string)instrumentName))
                    {
                        config.Instruments.Add(CreateNewInstrumentConfiguration((string)instrumentName));
                    }
                }
                
                return config;
            }
            catch (Exception ex)
            {
                // Any failure, including a JSON parse error, reaches the caller as
                // ConfigurationException with the original exception kept as the inner exception.
                throw new ConfigurationException("Unable to load Dashboard configuration settings", ex);
            }
        }

        /// <summary>
        /// Settings used when nothing is stored: port 9000 and an empty instrument list, which the
        /// load step then fills.
        /// </summary>
        private Configuration CreateNewConfiguration()
        {
            return new Configuration
            {
                Global = new GlobalConfiguration
                {
                    Address = "",
                    Port = 9000,
                },
                Instruments = new System.Collections.Generic.List<InstrumentConfiguration>()
            };
        }
        
        /// <summary>
        /// Uses the JSON key names from the model attributes. Errors never reach the caller: a
        /// ConfigurationException shows its own message and any other exception shows a generic
        /// retry message. The return value therefore does not tell callers whether the save worked.
        /// </summary>
        public void StoreConfiguration(Configuration configuration)
        {
            try
            {
                string serializedString = JsonConvert.SerializeObject(configuration);

                mConfigurationAPI.SaveUserSettings(serializedString);
            }
            catch (ConfigurationException ex)
            {
                MessageBox.Show(ex.Message);
            }
            catch(Exception)
            {
                MessageBox.Show("The configuration tool is unable to store the My Instruments dashboard configuration settings, please try again in a while.");
            }
        }

        /// <summary>
        /// Default entry for a system first seen at load time; it starts disabled, with empty text
        /// fields, until the user edits it.
        /// </summary>
        private InstrumentConfiguration CreateNewInstrumentConfiguration(string name)
        {
            return new InstrumentConfiguration
            {
                Name = name,
                Group = "",
                Location = "",
                Curves = "",
                Rundata = "",
                HeartbeatInterval = 2,
                CurveDataInterval = 30,
                UsageDataInterval = 14400,
                MaxCurveCoordinates = 500,
                IsCurveTimeUnit = false,
                IsEnabled = false,
                RemoteControl = ""
            };
        }
    }
}
