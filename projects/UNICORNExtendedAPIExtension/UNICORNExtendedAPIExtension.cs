/*
 * Registers an extended API factory with UNICORN when the plugin is initialized. Initialize calls
 * LoadAPIFactory, which calls IsMimeraVersion, which reads the file version of the UNICORN
 * Instrument Server executable in the app domain's base directory. That version decides which of
 * two implementation assemblies is loaded from an "impl" folder beside this assembly. A missing
 * executable or unreadable version info makes Initialize throw FileNotFoundException.
 */
using System;
using System.IO;
using System.Reflection;
using System.ComponentModel.Composition;
using GE.Healthcare.UNICORN.PluginAPI;
using GE.Healthcare.UNICORN.GeneralPurposeAPI;
using System.Diagnostics;

namespace Mimera.UNICORN.Extensions.UNICORNExtendedAPIExtension
{
    /// <summary>
    /// The export contract is the same string that ContractName returns.
    /// </summary>
    [Export("InstrumentServer_1.0", typeof(IUNICORNPlugin))]
    public class UNICORNExtendedAPIExtension : MarshalByRefObject, IUNICORNPlugin, IDisposable
    {
        private const string CONTRACT_NAME = "InstrumentServer_1.0";
        private const string PLUGIN_NAME = "UNICORNExtendedAPIExtension";
        private const string FACTORY_NAME = "UNICORNExtendedAPIFactory";
        private const string UNICORN_IS_NAME = "UNICORN Instrument Server.exe";

        public string ContractName
        {
            get { return CONTRACT_NAME; }
        }

        public string PluginName
        {
            get { return PLUGIN_NAME; }
        }

        public UNICORNExtendedAPIExtension()
        {
        }

        public void Initialize()
        {
            // A null factory skips registration without error, but a missing assembly or class
            // throws instead.
            IAPIFactory apiFactory = LoadAPIFactory();
            if (apiFactory != null)
            {
                AbstractAPIFactory.UniqueInstance.RegisterAPIFactory(FACTORY_NAME, apiFactory);
            }
        }

        private IAPIFactory LoadAPIFactory()
        {
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string strClass = "UNICORNExtended.UNICORNExtendedAPIFactory";
            // Version 7.6 or any 8.x or later picks the first assembly, and 7.5 or 6.9 picks the
            // second.
            string implName = IsMimeraVersion() ? "UNICORNExtendedAPI_ImplMimera.dll" : "UNICORNExtendedAPI_ImplWELVIVEX.dll";
            string strImplPath = Path.Combine(dir, "impl", implName);
            // GetType with true throws if the class is absent, and the class must take this plugin
            // as its only constructor argument. The as cast yields null if the created object is
            // not an IAPIFactory.
            return Activator.CreateInstance(Assembly.LoadFrom(strImplPath).GetType(strClass, true), new object[] { this }) as IAPIFactory;
        }

        private static Boolean IsMimeraVersion()
        {
            String strISPath = Path.Combine(new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).FullName, UNICORN_IS_NAME);
            if (!File.Exists(strISPath))
            {
                throw new FileNotFoundException("UNICORN instrument server not found");
            }
            Version version = GetFileVersion(new FileInfo(strISPath));
            if (version == null)
            {
                throw new FileNotFoundException("UNICORN version info is incomplete");
            }

            return version.Major >= 8 || (version.Major == 7 && version.Minor >= 6);
        }

        private static Version GetFileVersion(FileInfo theFile)
        {
            try
            {
                // Any failure while reading the version becomes null, which IsMimeraVersion turns
                // into FileNotFoundException.
                int verMajor = FileVersionInfo.GetVersionInfo(theFile.FullName).FileMajorPart;
                int verMinor = FileVersionInfo.GetVersionInfo(theFile.FullName).FileMinorPart;
                int verBuild = FileVersionInfo.GetVersionInfo(theFile.FullName).FileBuildPart;
                int verRevision = FileVersionInfo.GetVersionInfo(theFile.FullName).FilePrivatePart;
                return new Version(verMajor, verMinor, verBuild, verRevision);
            }
            catch { return null; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~UNICORNExtendedAPIExtension()
        {
            Dispose(false);
        }

        /// <summary>
        /// There are no resources to release, so both the Dispose and finalizer paths do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
