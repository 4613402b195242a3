using System;
using System.Collections.Generic;

namespace Mimera.GatewayCore.GatewayCoreAbstractApi
{
    /// <summary>
    /// Marker of every API that a Gateway Core API factory hands out.
    /// </summary>
    public interface IGatewayCoreGeneralApi
    {
    }

    /// <summary>
    /// A factory that hands out the implementations of one set of Gateway Core APIs.
    /// </summary>
    public interface IGatewayCoreApiFactory
    {
        /// <summary>
        /// Gets the implementation of the API <typeparamref name="TApiType"/>.
        /// </summary>
        TApiType GetApiImplementation<TApiType>() where TApiType : class, IGatewayCoreGeneralApi;
    }

    /// <summary>
    /// Thrown when the Gateway Core API factories are used before they are available.
    /// </summary>
    [Serializable]
    public class GatewayCoreApiNotInitializedException : Exception
    {
    }

    /// <summary>
    /// The one registry of the named Gateway Core API factories, shared by the gateway and its plug-ins.
    /// </summary>
    public sealed class GatewayCoreAbstractApiFactory
    {
        #region Fields

        /// <summary>
        /// Every read and write of this dictionary is done under a lock on the dictionary itself,
        /// because one registry is shared by the gateway and its plug-ins.
        /// </summary>
        private readonly Dictionary<string, IGatewayCoreApiFactory> mFactories = new Dictionary<string, IGatewayCoreApiFactory>();

        #endregion

        #region Properties

        /// <summary>
        /// Gets the unique instance of the registry.
        /// </summary>
        public static GatewayCoreAbstractApiFactory UniqueInstance { get; } = new GatewayCoreAbstractApiFactory();

        #endregion

        #region Methods

        /// <summary>
        /// Registers (or replaces) the factory published under <paramref name="name"/>.
        /// </summary>
        public void RegisterApiFactory(string name, IGatewayCoreApiFactory factory)
        {
            lock (mFactories)
            {
                // The indexer overwrites an existing name, where Add would throw on a duplicate. A
                // null name throws ArgumentNullException.
                mFactories[name] = factory;
            }
        }

        /// <summary>
        /// Removes the factory published under <paramref name="name"/>.
        /// </summary>
        public void UnregisterApiFactory(string name)
        {
            lock (mFactories)
            {
                // Removing a name that is not registered does nothing. A null name throws.
                mFactories.Remove(name);
            }
        }

        /// <summary>
        /// Gets the factory published under <paramref name="name"/>, or null when there is none.
        /// </summary>
        public IGatewayCoreApiFactory GetApiFactory(string name)
        {
            lock (mFactories)
            {
                // Null is tested first because TryGetValue throws on a null key. An unknown or
                // null name yields null, not an exception.
                return name != null && mFactories.TryGetValue(name, out var factory) ? factory : null;
            }
        }

        #endregion
    }
}
