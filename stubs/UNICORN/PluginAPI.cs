// Stands in for UNICORN's plug-in API assemblies (GE.Healthcare.UNICORN.PluginAPI and .GeneralPurposeAPI): the plug-in
// contracts the host composes, the API factory registry (AbstractAPIFactory.UniqueInstance) with UNICORN's default
// factory, and what that factory hands to plug-ins: the UNICORN log, the GUI integration (menu overrides, the composed
// plug-ins by name) and, in a private field, UNICORN's own client session. Only the members the plug-ins call.
using System;
using System.Collections.Generic;
using GE.Healthcare.UNICORN.PluginAPI;
using InstrumentSimulation;

namespace GE.Healthcare.UNICORN.GeneralPurposeAPI
{
    /// <summary>Marks an API handed out by an API factory.</summary>
    public interface IGeneralAPI
    {
    }

    /// <summary>A factory of APIs.</summary>
    public interface IAPIFactory
    {
        TAPIType GetAPIImplementation<TAPIType>() where TAPIType : class, IGeneralAPI;
    }

    /// <summary>The registry of API factories: UNICORN's default factory and the factories plug-ins register by name.</summary>
    public abstract class AbstractAPIFactory
    {
        private readonly Dictionary<string, IAPIFactory> mFactories = new Dictionary<string, IAPIFactory>();

        /// <summary>The one registry of the process.</summary>
        public static AbstractAPIFactory UniqueInstance { get; } = new Registry();

        /// <summary>UNICORN's own factory; set when the instrument server is published.</summary>
        internal IAPIFactory DefaultFactory { get; set; }

        public IAPIFactory GetAPIFactory()
        {
            return DefaultFactory;
        }

        public IAPIFactory GetAPIFactory(string factoryName)
        {
            lock (mFactories)
            {
                return mFactories.TryGetValue(factoryName, out IAPIFactory factory) ? factory : null;
            }
        }

        public void RegisterAPIFactory(string factoryName, IAPIFactory factory)
        {
            lock (mFactories)
            {
                mFactories[factoryName] = factory;
            }
        }

        private sealed class Registry : AbstractAPIFactory
        {
        }
    }
}

namespace GE.Healthcare.UNICORN.PluginAPI
{
    using GE.Healthcare.UNICORN.GeneralPurposeAPI;

    /// <summary>A plug-in UNICORN composes by contract name, initializes at start and disposes at exit.</summary>
    public interface IUNICORNPlugin : IDisposable
    {
        string ContractName { get; }
        string PluginName { get; }
        void Initialize();
    }

    /// <summary>A plug-in of the PDC layer.</summary>
    public interface IPDCPlugin : IUNICORNPlugin
    {
        TPluginType GetTypedPlugin<TPluginType>() where TPluginType : class, IPDCPlugin;
    }

    /// <summary>A plug-in that creates custom GUI items by identifier.</summary>
    public interface IPluginWithCustomItem<T> : IUNICORNPlugin
    {
        T CreateCustomItem(string identifier);
    }

    /// <summary>Marks an API handed out to a given plug-in.</summary>
    public interface IPluginAPI
    {
    }

    /// <summary>A factory of per-plug-in APIs.</summary>
    public interface IPluginAPIFactory : IAPIFactory
    {
        TAPIType GetAPIImplementation<TAPIType>(IUNICORNPlugin thePlugin) where TAPIType : class, IPluginAPI;
    }

    /// <summary>Writes to the UNICORN log.</summary>
    public interface ILogTextMessageAPI : IPluginAPI
    {
        void LogErrorToUNICORNLog(string message);
        void LogErrorToUNICORNLog(string message, Exception exception);
        void LogWarningToUNICORNLog(string message);
    }

    /// <summary>Lets a plug-in override UNICORN's GUI configuration (menus) with its XML.</summary>
    public interface IGUIIntegrationAPI : IPluginAPI
    {
        void SetOverrideXml(string overrideXml, string pluginName);
    }

    /// <summary>The plug-ins UNICORN has composed, by name.</summary>
    public interface IHICPluginAPI : IPluginAPI
    {
        IUNICORNPlugin GetPlugin(string pluginName);
    }

    /// <summary>UNICORN's default factory: the APIs UNICORN itself gives each plug-in.</summary>
    internal class PDCAPIFactory : IPluginAPIFactory
    {
        private readonly InstrumentServer mServer;

        /// <summary>UNICORN's client session; plug-ins read it by reflection, by this name.</summary>
        private readonly Mimera.UNICORN.UPDC.Session.ISession updcSession;

        internal PDCAPIFactory(InstrumentServer server)
        {
            mServer = server;
            updcSession = new Mimera.UNICORN.UPDC.Context.SimulatedClientSession(server);
        }

        public TAPIType GetAPIImplementation<TAPIType>() where TAPIType : class, IGeneralAPI
        {
            return null;
        }

        public TAPIType GetAPIImplementation<TAPIType>(IUNICORNPlugin thePlugin) where TAPIType : class, IPluginAPI
        {
            if (typeof(TAPIType) == typeof(ILogTextMessageAPI))
            {
                return new LogTextMessage(mServer, thePlugin?.PluginName) as TAPIType;
            }

            if (typeof(TAPIType) == typeof(IGUIIntegrationAPI) || typeof(TAPIType) == typeof(IHICPluginAPI))
            {
                return new GUIIntegration(mServer) as TAPIType;
            }

            return null;
        }
    }

    /// <summary>The UNICORN log as one plug-in writes to it.</summary>
    internal class LogTextMessage : ILogTextMessageAPI
    {
        private readonly InstrumentServer mServer;
        private readonly string mSource;

        internal LogTextMessage(InstrumentServer server, string source)
        {
            mServer = server;
            mSource = source;
        }

        public void LogErrorToUNICORNLog(string message)
        {
            mServer.Log("Error", mSource, message, null);
        }

        public void LogErrorToUNICORNLog(string message, Exception exception)
        {
            mServer.Log("Error", mSource, message, exception);
        }

        public void LogWarningToUNICORNLog(string message)
        {
            mServer.Log("Warning", mSource, message, null);
        }
    }

    /// <summary>The GUI integration: menu overrides by plug-in, and the composed plug-ins.</summary>
    internal class GUIIntegration : IGUIIntegrationAPI, IHICPluginAPI
    {
        private readonly InstrumentServer mServer;

        internal GUIIntegration(InstrumentServer server)
        {
            mServer = server;
        }

        public void SetOverrideXml(string overrideXml, string pluginName)
        {
            lock (mServer.GuiOverrides) mServer.GuiOverrides[pluginName] = overrideXml;
        }

        public IUNICORNPlugin GetPlugin(string pluginName)
        {
            lock (mServer.Plugins) return mServer.Plugins.Find(p => p.PluginName == pluginName);
        }
    }
}
