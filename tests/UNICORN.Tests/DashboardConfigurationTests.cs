/*
 * Tests the dashboard configuration API and its Administration menu plug-in as the host composes
 * them, against a simulated InstrumentServer with two systems of different strategies. The
 * constructor runs for each test, builds and publishes a fresh server, and so resets the settings
 * store and log. StartApi fetches the API through the shared factory registry, and StartPlugins
 * adds and initializes the three plug-ins in host order. Settings are read back straight from the
 * server under the names stored in Setting and SettingUser. Test classes run one at a time because
 * the registry and published server are shared.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using DashboardConfigurationExtended;
using DashboardConfigurationExtendedAPI;
using DashboardConfigurationExtension;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;
using InstrumentSimulation;
using Newtonsoft.Json.Linq;
using Xunit;

// The plug-ins share UNICORN's one API factory registry and published server: the test classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UNICORN.Tests
{
    /// <summary>
    /// The dashboard configuration API (DashboardConfigurationExtended) and its Administration menu item and dialog (DashboardConfigurationExtension) as UNICORN composes them,
    /// over two simulated systems of different strategies.
    /// </summary>
    public class DashboardConfigurationTests
    {
        /// <summary>
        /// The setting and user under which the API stores its settings JSON.
        /// </summary>
        private const string Setting = "LSDashboard";
        private const string SettingUser = "LSDashboardAdministrator";

        private readonly InstrumentServer mServer;

        public DashboardConfigurationTests()
        {
            var pure = new SimulatedInstrument("System 1") { ConfigurationName = "AKTA pure 25 L", StrategyName = "Reg_AKTA_Pure_25" };
            // UV is analog with CurveNo 1. Fractions is not analog, so the curve list shows only
            // "1 UV", keyed by CurveNo and not by Id 7.
            pure.Curves.Add(new CurveDefinition { Id = 7, CurveNo = 1, Name = "UV" });
            pure.Curves.Add(new CurveDefinition { Id = 8, CurveNo = 2, Name = "Fractions", IsAnalog = false });
            pure.Data.Add(new DataDefinition { Id = 1, Name = "Flow" });
            // The run data list is keyed by Id and still includes Pressure although IsPicture is
            // set, which gives "1 Flow" and "3 Pressure".
            pure.Data.Add(new DataDefinition { Id = 3, Name = "Pressure", IsPicture = true });
            var avant = new SimulatedInstrument("System 2") { ConfigurationName = "AKTA avant 150", StrategyName = "Reg_AKTA_Avant" };
            avant.Curves.Add(new CurveDefinition { Id = 1, CurveNo = 5, Name = "Cond" });
            mServer = new InstrumentServer(new Version(7, 8), pure, avant);
            mServer.Publish();
        }

        [Fact]
        public void U5_ApiSavesSettingsAndListsSystemsStrategiesCurvesAndRunData()
        {
            IDashboardConfigurationExtendedAPI api = StartApi();

            // Nothing has been saved on the fresh server yet, so the result is null.
            Assert.Null(api.GetUserSettings());
            api.SaveUserSettings("{\"global\":{\"port\":9000}}");
            Assert.Equal("{\"global\":{\"port\":9000}}", api.GetUserSettings());
            // The saved JSON is stored verbatim.
            Assert.Equal("{\"global\":{\"port\":9000}}", mServer.GetUserSetting(Setting, SettingUser));
            Assert.True(api.HasDBConnection());
            Assert.Equal(new[] { "System 1", "System 2" }, api.GetAllSystems().Cast<string>());
            Assert.Equal("Reg_AKTA_Avant", api.GetStrategyName("System 2"));
            Assert.Equal(new[] { "1 UV" }, api.GetAvailableCurveData("Reg_AKTA_Pure_25").Select(c => $"{c.Key} {c.Value}"));
            Assert.Equal(new[] { "1 Flow", "3 Pressure" }, api.GetAvailableRunData("Reg_AKTA_Pure_25").Select(c => $"{c.Key} {c.Value}"));
            // System 3 has no instrument, so its strategy yields no curves and the mismatch is
            // logged.
            Assert.Empty(api.GetAvailableCurveData(api.GetStrategyName("System 3")));
            Assert.Contains(mServer.LogLines, l => l.Contains("(System 3) has no matching instrument configuration"));
        }

        [Fact]
        public void U6_MenuItemOpensTheDialogWhoseSaveReachesTheStore()
        {
            var administration = StartPlugins();
            // Initialization registered a GUI override for the Administration plug-in that names
            // the DashboardConfiguration item.
            Assert.Contains("Identifier=\"DashboardConfiguration\"", mServer.GuiOverrides[administration.PluginName]);
            ToolStripMenuItem item = administration.CreateCustomItem("DashboardConfiguration");
            var timer = new Timer { Interval = 100 };
            // The assertions after PerformClick read the saved setting, so the test relies on the
            // click returning only after the dialog has saved. Meanwhile this timer, ticking every
            // 100 ms on the UI message loop, finds the form, fills it and clicks save.
            timer.Tick += (sender, args) =>
            {
                Form form = Application.OpenForms.OfType<ConfigurationForm>().FirstOrDefault();
                if (form != null)
                {
                    timer.Stop();
                    form.Controls.Find("address", true)[0].Text = "gateway.example";
                    ((CheckBox)form.Controls.Find("isEnabled", true)[0]).Checked = true;
                    ((CheckedListBox)form.Controls.Find("curves", true)[0]).SetItemChecked(0, true);
                    ((Button)form.Controls.Find("save", true)[0]).PerformClick();
                }
            };
            timer.Start();

            item.PerformClick();

            JObject stored = JObject.Parse((string)mServer.GetUserSetting(Setting, SettingUser));
            Assert.Equal("gateway.example", (string)stored["global"]["address"]);
            Assert.Equal(new[] { "System 1", "System 2" }, stored["instruments"].Select(i => (string)i["name"]));
            // System 1 is enabled with curve "1" and empty run data, while the untouched System 2
            // stays disabled.
            Assert.Equal(new object[] { true, "1", "" }, new object[] { (bool)stored["instruments"][0]["isEnabled"], (string)stored["instruments"][0]["curves"], (string)stored["instruments"][0]["rundata"] });
            Assert.False((bool)stored["instruments"][1]["isEnabled"]);
        }

        [Fact]
        public void WithoutDatabaseTheDialogStaysClosedAndTheApiReportsIt()
        {
            var administration = StartPlugins();
            IDashboardConfigurationExtendedAPI api = StartApi();
            // The database becomes unavailable only after the plug-ins and the API have started.
            mServer.SetDatabaseAvailable(false);

            administration.CreateCustomItem("DashboardConfiguration").PerformClick();

            Assert.Contains(mServer.LogLines, l => l.Contains("No connection with the database. Abort opening of configuration window."));
            // The dialog never opened, so nothing was stored.
            Assert.Null(mServer.GetUserSetting(Setting, SettingUser));
            Assert.Contains("database connection failure", Assert.Throws<ConfigurationException>(() => api.SaveUserSettings("{}")).Message);
            Assert.Contains("database connection failure", Assert.Throws<ConfigurationException>(() => api.GetAvailableRunData("Reg_AKTA_Avant")).Message);
        }

        /// <summary>The API as DashboardConfigurationExtended registers it for other plug-ins.</summary>
        private static IDashboardConfigurationExtendedAPI StartApi()
        {
            var extension = new DashboardConfigurationExtendedAPIExtension();
            extension.Initialize();
            // Initialize registered this factory in the shared registry under that name, and the
            // factory hands out the implementation bound to the given extension.
            var factory = (IPluginAPIFactory)AbstractAPIFactory.UniqueInstance.GetAPIFactory("DashboardConfigurationExtendedAPIExtensionAPIFactory");
            return factory.GetAPIImplementation<IDashboardConfigurationExtendedAPI>(extension);
        }

        /// <summary>DashboardConfigurationExtended and DashboardConfigurationExtension composed and initialized as the host does; returns the latter's Administration plug-in.</summary>
        private IPluginWithCustomItem<ToolStripMenuItem> StartPlugins()
        {
            var administration = new DashboardConfigurationExtension.DashboardConfigurationExtension();
            // The API extension is added first, then the PDC plug-in, then the Administration
            // plug-in, and they are initialized in that same order.
            mServer.Plugins.AddRange(new IUNICORNPlugin[] { new DashboardConfigurationExtendedAPIExtension(), new DashboardConfigurationExtensionPDC(), administration });
            mServer.Plugins.ForEach(p => p.Initialize());
            return administration;
        }
    }
}
