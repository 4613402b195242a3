/*
 * Administration plugin that adds a menu item for opening the dashboard configuration dialog.
 * Initialize must run first. It gets the GUI integration API from the host factory, applies the
 * embedded GUIConfiguration.xml as a menu override, and keeps the logger and the plugin lookup
 * API. When the host later requests the custom item, CreateCustomItem wires its Click event to
 * OpenConfigurationWindow. That handler fetches the PDC plugin by name, checks the database
 * connection through its extended API and shows the form modally.
 */
using DashboardConfigurationExtension.Code;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using GE.Healthcare.UNICORN.PluginAPI;
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace DashboardConfigurationExtension
{
    /// <summary>
    /// Dashboard configuration extension
    /// </summary>
    [Export("Administration_1.0", typeof(IUNICORNPlugin))]
    public class DashboardConfigurationExtension : IPluginWithCustomItem<ToolStripMenuItem>, IDisposable
    {
        /// <summary>
        /// Names reported to the host; the contract string is the same as the one in the Export
        /// attribute.
        /// </summary>
        private const string CONTRACT_NAME = "Administration_1.0";
        private const string PLUGIN_NAME = "DashboardConfigurationExtension";

        private ILogTextMessageAPI mLogger;
        private DashboardConfigurationExtensionPDC mDashboardExtendedPdc;
        /// <summary>
        /// Obtained with an as-cast of the GUI integration API, so it is null when that object does
        /// not implement IHICPluginAPI.
        /// </summary>
        private IHICPluginAPI mHicPluginAPI;

        public string ContractName => CONTRACT_NAME;

        public string PluginName => PLUGIN_NAME;

        public void Initialize()
        {
            // Retrieve GUI integration API
            IPluginAPIFactory pluginFactory = (IPluginAPIFactory)(AbstractAPIFactory.UniqueInstance.GetAPIFactory());
            IGUIIntegrationAPI guiAPI = pluginFactory.GetAPIImplementation<IGUIIntegrationAPI>(this);

            XmlDocument xmlDoc = GetXmlConfiguration("GUIConfiguration.xml");
            // The override XML is registered together with this plugin's name.
            guiAPI.SetOverrideXml(xmlDoc.OuterXml, PLUGIN_NAME);
            mLogger = pluginFactory.GetAPIImplementation<ILogTextMessageAPI>(this);
            mHicPluginAPI = guiAPI as IHICPluginAPI;
        }

        ToolStripMenuItem IPluginWithCustomItem<ToolStripMenuItem>.CreateCustomItem(string identifier)
        {
            ToolStripMenuItem newExtensionItem = null;
            // Only the DashboardConfiguration identifier produces an item; any other identifier
            // returns null.
            switch (identifier)
            {
                case "DashboardConfiguration":
                    newExtensionItem = new ToolStripMenuItem
                    {
                        Name = identifier,
                    };
                    newExtensionItem.Click += OpenConfigurationWindow;
                    break;
            }

            return newExtensionItem;
        }

        public void OpenConfigurationWindow(object sender, EventArgs args)
        {
            try
            {
                // The PDC plugin is looked up by its plugin name on each click, and the reference
                // is kept in the field.
                mDashboardExtendedPdc = (DashboardConfigurationExtensionPDC)mHicPluginAPI.GetPlugin("DashboardConfigurationExtensionPDC");
                // Without a database connection the dialog is not opened, and the reason goes only
                // to the log, not to the user.
                if (!mDashboardExtendedPdc.DashboardExtendedAPI.HasDBConnection())
                {
                    mLogger.LogErrorToUNICORNLog("No connection with the database. Abort opening of configuration window.");
                    return;
                }

                // ShowDialog blocks until the form closes, and the using block disposes the form
                // afterwards.
                using (ConfigurationForm configWindow = new ConfigurationForm(mLogger, mDashboardExtendedPdc.DashboardExtendedAPI))
                {
                    configWindow.ShowDialog();
                }
            }
            catch(DashboardConfigurationExtendedAPI.ConfigurationException ex)
            {
                // Configuration errors are both logged and shown to the user; other exception
                // types are not caught here.
                mLogger.LogErrorToUNICORNLog(ex.Message, ex); 
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Reads the embedded resource named by this type's namespace plus the file name, for
        /// example DashboardConfigurationExtension.GUIConfiguration.xml. Returns null when the
        /// resource is missing or cannot be parsed, and load errors are written only to the
        /// console.
        /// </summary>
        private XmlDocument GetXmlConfiguration(string embeddedXmlFileName)
        {
            XmlDocument xmlDocument = null;
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GetType().Namespace + "." + embeddedXmlFileName))
                {
                    if (stream != null)
                    {
                        xmlDocument = new XmlDocument();
                        xmlDocument.Load(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error when reading xml from resource {0}", ex);
            }

            return xmlDocument;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds no resources to release; it is the override point of the dispose pattern.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {

        }
    }
}
