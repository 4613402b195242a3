using Mimera.GatewayCore.GatewayLogger;
using Microsoft.Extensions.Logging;

namespace Mimera.GatewayCore.DMC
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using System.Xml.Serialization;
    using Exceptions;

    /// <summary>
    /// Pick and Place Subsystem gateway storage access API.
    /// </summary>
    public class GatewayStorage : IGatewayStorage
    {
        private static readonly ILogger mCoreLog = Logger.CreateCoreLogger(typeof(GatewayStorage));


        /// <summary>
        /// Helps to cache the data for data source at <paramref name="pathToDataSourceXml">input</paramref> path.
        /// </summary>
        /// <param name="pathToDataSourceXml"></param>
        public GatewayStorage(string pathToDataSourceXml)
        {
            // combine the path to the data source.
            mGatewayXml = Path.Combine(DataDirectoryPath, "DB", !string.IsNullOrEmpty(pathToDataSourceXml) ? pathToDataSourceXml : mGatewayXml);

            // load the content - if null, get a new instance
            mGatewayPersistent = LoadGatewayInformation() ?? new GatewayPersistent();
        }

  

        /// <summary>
        /// Directory under which the data storage is kept.
        /// </summary>
        public static string DataDirectoryPath { get; set; }

        /// <summary>
        /// Source path/<see langword="file "/>name of the XML storage
        /// </summary>
        private readonly string mGatewayXml = "db.xml";

        private readonly GatewayPersistent mGatewayPersistent;

        /// <summary>
        /// Find the <see cref="GatewayPersistentModule"/> matching the <paramref name="moduleName"/>.
        /// </summary>
        /// <param name="moduleName">module name.</param>
        /// <returns></returns>
        public GatewayPersistentModule FindModuleByName(string moduleName)
        {
            // The comparison is case-sensitive, and the first match wins if names repeat.
            return mGatewayPersistent.Items.FirstOrDefault(module => string.Equals(module.Name, moduleName, StringComparison.InvariantCulture));
        }

        public void AddNewEntry(GatewayPersistentModule persistentModule)
        {
            // A null entry is ignored without error.
            if (persistentModule is null)
                return;

            // search for module name.
            var moduleByName = FindModuleByName(persistentModule.Name);

            // An entry whose name already exists is dropped and the stored entry is kept
            // unchanged.
            if (moduleByName == null)
            {
                mGatewayPersistent.Items.Add(persistentModule);
            }
        }

        /// <summary>
        /// Persists the instance stored in memory to datasource xml.
        /// </summary>
        public void SaveChanges()
        {
            // save the information
            SaveGatewayInformation();
        }

        /// <summary>
        ///     Saves the Gateway data.
        /// </summary>
        private void SaveGatewayInformation()
        {
            if (string.IsNullOrEmpty(mGatewayXml))
            {
                throw new GatewayStorageException($"{nameof(SaveGatewayInformation)}: Failed to save gateway information. Cause: Invalid file name supplied.", mCoreLog, LogLevel.Warning);
            }

            FileStream fileStream = null;
            try
            {
                // FileStream does not create missing directories, so the parent directory is
                // created first when the file does not exist yet.
                if (!File.Exists(mGatewayXml))
                {

                    // Try to create the file.
                    FileInfo fileInfo = new FileInfo(mGatewayXml);

                    // Check if directory exists for the filestream, BUT file does not exist.
                    if (fileInfo.DirectoryName != null &&
                        !Directory.Exists(fileInfo.DirectoryName))
                    {
                        fileInfo.Directory?.Create();
                    }
                }

                // Get the instance of the serializer with class name
                XmlSerializer serializer = new XmlSerializer(mGatewayPersistent.GetType());

                // FileMode.Create truncates an existing file before the serializer writes to it,
                // so the whole model is rewritten on every save.
                fileStream = new FileStream(mGatewayXml, FileMode.Create);

                serializer.Serialize(fileStream, mGatewayPersistent);
            }
            catch (Exception exception)
            {
                // Every save failure is logged at Critical level, with the original exception kept
                // as the inner exception.
                throw new GatewayStorageException($"{nameof(SaveGatewayInformation)}: Failed to save gateway information. Cause: {exception.Message}", mCoreLog, LogLevel.Critical, exception);
            }
            finally
            {
                // The stream is closed whether or not serialization succeeded.
                if (fileStream != null)
                    fileStream.Close();
            }


        }

        /// <summary>
        ///     Load the Gateway information.
        /// </summary>
        private GatewayPersistent LoadGatewayInformation()
        {
            try
            {
                // Get the instance of the serializer with class name
                XmlSerializer serializer = new XmlSerializer(typeof (GatewayPersistent));

                // A missing file yields an empty model rather than an error, so the first run
                // starts with no modules.
                if (!File.Exists(mGatewayXml))
                    return new GatewayPersistent();


                using (FileStream fileStream = new FileStream(mGatewayXml, FileMode.Open))
                {
                    using (XmlTextReader textReader = new XmlTextReader(fileStream))
                    {
                        // DTDs are prohibited and the resolver is cleared so the stored file
                        // cannot pull in DTD or external entity content during deserialization.
                        textReader.DtdProcessing = DtdProcessing.Prohibit;
                        textReader.XmlResolver = null;

                        // Deserialize the xml file
                        return (GatewayPersistent) serializer.Deserialize(textReader);
                    }
                }
            }
            catch (Exception exception)
            {
                // Any read or parse failure, including malformed XML, is wrapped and propagates
                // out of the constructor.
                throw new GatewayStorageException($"{nameof(LoadGatewayInformation)}: Failed to load gateway information. Cause: {exception.Message}", mCoreLog, LogLevel.Critical, exception);
            }
        }

    }
}
