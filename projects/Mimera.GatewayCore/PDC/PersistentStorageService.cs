using Mimera.GatewayCore.DMC;
using Mimera.GatewayCore.DMC.Exceptions;
using Mimera.GatewayCore.PDC.Configuration;
using Mimera.GatewayCore.PDC.Exceptions;
using Mimera.GatewayCore.PDC.Persistent;
using Microsoft.Extensions.Logging;
using System;
using System.Xml;
using System.Xml.XPath;

namespace Mimera.GatewayCore.PDC
{
    /// <summary>
    /// Class for external persistent storage service.
    /// </summary>
    public class PersistentStorageService : IPersistentStorageService
    {
        private IServicesHandler? mServicesHandler = null;
        private static readonly ILogger mCoreLog = GatewayLogger.Logger.CreateCoreLogger(typeof(PersistentStorageService));
        private IGatewayStorage mGatewayDbInstance;
        /// <summary>
        /// Initialize method for persistent storage service.
        /// </summary>
        /// <param name="serviceHandler">The serviceHandler parameter.</param>
        /// <exception cref="GatewayServiceException">Gateway Service Exception thrown in case of error.</exception>
        public void Initialize(IServicesHandler serviceHandler)
        {
            mServicesHandler = serviceHandler;

            string? persistentStoragePath;
            try
            {
                // A missing or unreadable setting is logged and becomes a null path rather than
                // stopping initialization; GatewayStorage receives that null.
                persistentStoragePath = ConfigurationHandler.GetAppSetting("PersistantStoragePath");
            }
            catch (ArgumentNullException argNullEx)
            {
                persistentStoragePath = null;
                mCoreLog.LogError(argNullEx, "Argument null exception from application settings reader.");
            }
            catch (InvalidOperationException invalidOpEx)
            {
                persistentStoragePath = null;
                mCoreLog.LogError(invalidOpEx, "Invalid operation exception from application settings reader.");
            }

            try
            {
                // DataDirectoryPath is static and shared by every GatewayStorage, so it is
                // assigned before this instance is constructed.
                GatewayStorage.DataDirectoryPath = ConfigurationManagerService.DataDirectoryPath;
                mGatewayDbInstance = new GatewayStorage(persistentStoragePath);
            }
            catch (GatewayStorageException e)
            {
                // Only storage failures are wrapped and logged as Critical; any other exception
                // leaves Initialize unchanged.
                throw new GatewayServiceException(
                    logMessage: $"{nameof(Initialize)}: Failed to initialize service. Cause: {e.Message}", logger: mCoreLog, logLevel: LogLevel.Critical, innerException: e);
            }
        }


        #region +++ Dispose Pattern +++

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Keeps the finalizer from running Dispose(false) after an explicit Dispose.
            GC.SuppressFinalize(this);
        }

        // Use C# destructor syntax for finalization code.
        /// <inheritdoc cref="object.Finalize"/>
        ~PersistentStorageService()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: false);
        }

        /// <summary>
        /// Implemented class dispose policy for unmanaged and managed resources.
        /// </summary>
        /// <param name="disposing">Indicates disposing or not.</param>
        protected virtual void Dispose(bool disposing)
        {
        }

        #endregion +++ Dispose Pattern +++
        /// <summary>
        /// Save a specific module persistent data in external database.
        /// </summary>
        /// <param name="moduleName">The module name.</param>
        /// <param name="node">The data XmlNode object.</param>
        /// <exception cref="Exception">Persistent Storage Save Exception in case of error.</exception>
        public bool SaveModuleData(string moduleName, XPathNavigator node)
        {
            if (string.IsNullOrEmpty(moduleName))
            {
                mCoreLog.LogError($"{nameof(PersistentStorageService)}.{nameof(SaveModuleData)} Failed to save module data due to missing module name.");
                return false;
            }

            try
            {
                // A null node is refused without a log entry, unlike an empty module name.
                if (node == null)
                {
                    return false;
                }

                GatewayPersistentModule moduleEntry = mGatewayDbInstance.FindModuleByName(moduleName);
                if (moduleEntry != null)
                {
                    // Keeps one generation of history: the data replaced here becomes
                    // LastWorkingData, so after saves A then B, CurrentData is B and
                    // LastWorkingData is A.
                    moduleEntry.LastWorkingData = moduleEntry.CurrentData;
                    moduleEntry.CurrentData = GetSerializedData(node);
                }
                else
                {
                    moduleEntry = new GatewayPersistentModule
                    {
                        Name = moduleName.Trim(),
                        CurrentData = GetSerializedData(node)
                    };
                    // A first save has no earlier data, so both fields start equal and
                    // GetModuleLastWorkingData returns the same XML as GetModuleData.
                    moduleEntry.LastWorkingData = moduleEntry.CurrentData;
                    mGatewayDbInstance.AddNewEntry(moduleEntry);
                }

                // One SaveChanges covers both branches. True is returned only after it succeeds; a
                // failure is logged and rethrown, never turned into false.
                mGatewayDbInstance.SaveChanges();
                return true;
            }
            catch (Exception e)
            {
                mCoreLog.LogError(e, "Failed to save module data.");
                throw;
            }
        }

        /// <summary>
        /// Load a specific module persistent data from external database.
        /// </summary>
        /// <param name="moduleName">The module name.</param>
        /// <returns>XmlElement containing requested data.</returns>
        public IXPathNavigable? GetModuleData(string moduleName)
        {
            GatewayPersistentModule data = mGatewayDbInstance.FindModuleByName(moduleName);
            if (data != null)
            {
                return GetDeSerializedData(data.CurrentData);
            }

            // An unknown module yields null, not an empty document.
            return null;
        }

        /// <summary>
        /// Load a specific module's last working persistent data from external database.
        /// </summary>
        /// <param name="moduleName">The module name.</param>
        /// <returns>XmlElement containing requested data.</returns>
        public IXPathNavigable? GetModuleLastWorkingData(string moduleName)
        {
            GatewayPersistentModule data = mGatewayDbInstance.FindModuleByName(moduleName);
            if (data != null)
            {
                return GetDeSerializedData(data.LastWorkingData);
            }

            return null;
        }

        /// <summary>
        /// Serializes the data.
        /// </summary>
        /// <param name="obj">XPathNavigator containing data.</param>
        /// <returns>String containing data in serialized format.</returns>
        private static string GetSerializedData(XPathNavigator obj)
        {
            // OuterXml includes the current node itself, so a navigator on <cfg><a/></cfg> stores
            // "<cfg><a/></cfg>", which loads back with cfg as the root element.
            return obj.OuterXml;
        }

        /// <summary>
        /// Deserializes the data.
        /// </summary>
        /// <param name="data">Element containing serialized data.</param>
        /// <returns>XmlElement containing data.</returns>
        private static IXPathNavigable GetDeSerializedData(string data)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the stored XML are not
            // fetched while loading.
            doc.XmlResolver = null;
            // LoadXml throws XmlException if the stored text is not well-formed, and the exception
            // reaches the caller.
            doc.LoadXml(data);
            return doc.DocumentElement;
        }
    }
}
