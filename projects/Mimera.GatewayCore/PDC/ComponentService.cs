/*
 * Keeps an in-memory registry of components, indexed both by component name and by contract name,
 * with a map per component from data names to lists of string values. AddComponent and
 * RemoveComponent route through private helpers that update both indexes together, while the data
 * methods attach or detach values on the entry found by name. Every read and write of the indexes
 * happens under one static lock, and the list-returning queries hand back new lists rather than
 * the internal collections. After disposal each public method throws ObjectDisposedException,
 * except RemoveComponentData given a null component; an explicit Dispose also empties both
 * indexes.
 */
using Mimera.GatewayCore.Api.Component;
using Mimera.GatewayCore.PDC.Exceptions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimera.GatewayCore.PDC
{
    /// <summary>
    /// Component service implementation class for all system component accessibility.
    /// </summary>
    public class ComponentService : IDisposable
    {
        /// <summary>
        /// Internal entry holding a component and its data values.
        /// </summary>
        internal class Component
        {
            /// <summary>
            /// The registered component object itself; both indexes reach it through this property,
            /// and name matching in the private helpers reads its Name.
            /// </summary>
            public IComponentBase ComponentInterface { get; }

            /// <summary>
            /// Maps a data name to its values; AddComponentData keeps each value list free of
            /// duplicates, so adding "a", "a", "b" under one name yields ["a", "b"].
            /// </summary>
            public Dictionary<string, List<string>> DataDictionary { get; private set; }

            public Component(IComponentBase component)
            {
                ComponentInterface = component;
                // Starts empty; values arrive later only through AddComponentData on the entry
                // held in the name index.
                DataDictionary = new Dictionary<string, List<string>>();
            }
        }

        #region +++ Internal structures +++

        /// <summary>
        /// Name index with at most one entry per component name; the first component added under a
        /// name keeps the slot, and later adds with the same name leave it unchanged.
        /// </summary>
        private readonly Dictionary<string, Component> mComponentNameToComponentDictionary = new Dictionary<string, Component>();
        /// <summary>
        /// Contract index holding a list of entries per contract name; a contract key stays after
        /// its last component is removed, so queries on it then return empty results.
        /// </summary>
        private readonly Dictionary<string, List<Component>> mContractNameToComponentDictionary = new Dictionary<string, List<Component>>();

        /// <summary>
        /// Static, so this one lock is shared by every ComponentService instance; it guards both
        /// indexes and every data dictionary inside them.
        /// </summary>
        private static readonly object mDataIntegrityLock = new object();
        #endregion

        #region +++ Members +++

        private readonly ILogger mCoreLog = null!;

        /// <summary>
        /// Dispose lock object used to prevent multithreaded dispose actions
        /// </summary>
        protected object DisposeLock { get; } = new object();

        /// <summary>
        /// Set once by Dispose(bool) and never reset; read through IsDisposed under DisposeLock.
        /// </summary>
        private bool mDisposed = false;

        #endregion +++ Members +++

        #region +++ Ctor +++

        /// <summary>
        /// Constructor for ComponentService class.
        /// </summary>
        /// <param name="coreLog">Parameter of type ILogger.</param>
        public ComponentService(ILogger coreLog)
        {
            mCoreLog = coreLog;
        }

        #endregion +++ Ctor +++

        #region +++ Methods +++

        /// <summary>
        /// Adds the component.
        /// </summary>
        /// <param name="component">The component parameter.</param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="ArgumentNullException">component</exception>
        /// <exception cref="GatewayServiceException">AddComponent</exception>
        public virtual void AddComponent(IComponentBase component)
        {
            // The disposed check runs before the null check, so a disposed service reports
            // ObjectDisposedException even for a null argument.
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(AddComponent)}({component})"));
            }

            if (component == null)
            {
                // Thrown outside the try block, so the caller gets this ArgumentNullException
                // directly rather than wrapped in GatewayServiceException.
                throw new ArgumentNullException(nameof(component), "AddComponent component variable is null");
            }

            try
            {
                // Both indexes change inside one lock, and every reader takes the same lock, so no
                // reader sees a component in one index but not yet in the other.
                lock (mDataIntegrityLock)
                {
                    AddComponentToInternalStructures(component);
                }
            }
            catch (Exception exception)
            {
                // Any failure in the helper, such as a null Name or ContractName used as a
                // dictionary key, is logged here and rethrown wrapped, with the original kept as
                // inner exception.
                mCoreLog?.LogCritical(exception: exception, message: FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(AddComponent)}."));
                throw new GatewayServiceException(logMessage: FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(AddComponent)}."), logger: mCoreLog, logLevel: LogLevel.Critical, innerException: exception);
            }
        }

        /// <summary>
        /// Removes the component.
        /// </summary>
        /// <param name="component">The component parameter.</param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="Exception">RemoveComponent - Gateway Service Exception</exception>
        public virtual void RemoveComponent(IComponentBase component)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(RemoveComponent)}({component})"));
            }

            try
            {
                // Unlike AddComponent, this null check sits inside the try block, so a null
                // component surfaces as GatewayServiceException with the ArgumentNullException as
                // its inner exception.
                if (component == null)
                {
                    throw new ArgumentNullException(FormattableString.Invariant($"Argument \"{nameof(component)}\" is null for method {nameof(RemoveComponent)}."));
                }

                lock (mDataIntegrityLock)
                {
                    // The helper reads Name and ContractName without checking them; the null check
                    // above is the only guard on the argument.
                    RemoveComponentFromInternalStructures(component);
                }
            }
            catch (Exception exception)
            {
                mCoreLog?.LogCritical(exception: exception, message: FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(RemoveComponent)}."));
                throw new GatewayServiceException(logMessage: FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(RemoveComponent)}."), logger: mCoreLog, logLevel: LogLevel.Critical, innerException: exception);
            }
        }

        /// <summary>
        /// Adds the component data.
        /// </summary>
        /// <param name="component">The component parameter.</param>
        /// <param name="dataName">The dataName parameter.</param>
        /// <param name="dataValue">The dataValue parameter.</param>
        /// <exception cref="ObjectDisposedException"></exception>
        /// <exception cref="ArgumentNullException">component</exception>
        /// <exception cref="Exception">AddComponentData - Gateway Service Exception</exception>
        public virtual void AddComponentData(IComponentBase component, string dataName, string dataValue)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(AddComponentData)}({component}, {dataName}, {dataValue})"));
            }

            try
            {
                if (component == null)
                {
                    throw new ArgumentNullException(FormattableString.Invariant($"Argument \"{nameof(component)}\" is null for method {nameof(AddComponentData)}."));
                }

                lock (mDataIntegrityLock)
                {
                    // Data can only be attached to a component already added under the same name;
                    // otherwise the call only logs a warning and returns without error.
                    if (!mComponentNameToComponentDictionary.TryGetValue(component.Name, out Component? localComponent))
                    {
                        mCoreLog.LogWarning(message: FormattableString.Invariant($"Component {component.Name} was not found in method {nameof(AddComponentData)}."));
                        return;
                    }

                    // The first value for a data name creates its list; later values are appended
                    // only when List.Contains, which compares strings ordinally, does not already
                    // find them.
                    if (!localComponent.DataDictionary.TryGetValue(dataName, out List<string>? dataValueList))
                    {
                        localComponent.DataDictionary.Add(dataName, new List<string>() { dataValue });
                        return;
                    }
                    else
                    {
                        if (!dataValueList.Contains(dataValue))
                        {
                            dataValueList.Add(dataValue);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                mCoreLog?.LogCritical(exception: exception, message: FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(AddComponentData)}."));
                throw new GatewayServiceException(logMessage: FormattableString.Invariant($"{nameof(Exception)} occurred in method {nameof(AddComponentData)}."), logger: mCoreLog, logLevel: LogLevel.Critical, innerException: exception);
            }
        }

        /// <summary>
        /// Removes the component data.
        /// </summary>
        /// <param name="component">The component parameter.</param>
        /// <param name="dataName">The dataName parameter.</param>
        /// <param name="dataValue">The dataValue parameter.</param>
        /// <exception cref="ObjectDisposedException"></exception>
        public virtual void RemoveComponentData(IComponentBase component, string dataName, string dataValue)
        {
            // A null component returns silently, before the disposed check, so this method never
            // throws for null, even on a disposed service.
            if (component == null)
            {
                return;
            }

            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(RemoveComponentData)}({component}, {dataName}, {dataValue})"));
            }

            lock (mDataIntegrityLock)
            {
                // Unknown components, unknown data names and absent values are all ignored; the
                // data name key remains even when its last value is removed, so
                // GetDataNamesForComponent still lists it.
                if (!mComponentNameToComponentDictionary.TryGetValue(component.Name, out Component? localComponent))
                {
                    return;
                }

                if (localComponent.DataDictionary.TryGetValue(dataName, out List<string>? dataValueList))
                {
                    if (dataValueList.Contains(dataValue))
                    {
                        dataValueList.Remove(dataValue);
                    }
                }
            }
        }

        /// <summary>
        /// Return a component instance by its name
        /// </summary>
        /// <param name="componentName">The component name</param>
        /// <returns>Component module service interface instance</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public virtual IComponentBase? GetComponentByName(string componentName)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(GetComponentByName)}({componentName})"));
            }

            lock (mDataIntegrityLock)
            {
                // Returns null rather than throwing when no component is registered under that
                // exact name.
                if (!mComponentNameToComponentDictionary.TryGetValue(componentName, out Component? component))
                {
                    return null;
                }

                return component.ComponentInterface;
            }
        }

        /// <summary>
        /// Return a list of components implementing the contract name
        /// </summary>
        /// <param name="contractName">The contract name</param>
        /// <returns></returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public virtual IList<IComponentBase> GetComponentsByContract(string contractName)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(GetComponentsByContract)}({contractName})"));
            }

            // A fresh list is filled inside the lock and returned after it, so callers can
            // enumerate or change it without touching the contract index.
            List<IComponentBase> componentList = new List<IComponentBase>();

            lock (mDataIntegrityLock)
            {
                if (mContractNameToComponentDictionary.TryGetValue(contractName, out List<Component>? localComponentList))
                {
                    componentList.AddRange(localComponentList.Select(tmpCmp => tmpCmp.ComponentInterface));
                }
            }

            return componentList;
        }

        /// <summary>
        /// Return a list of component data values for a certain component name and data name
        /// </summary>
        /// <param name="componentName">The component name</param>
        /// <param name="dataName">The data name</param>
        /// <returns>List of data values</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public virtual IList<string> GetDataValuesForComponent(string componentName, string dataName)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(GetDataValuesForComponent)}({componentName}, {dataName})"));
            }

            List<string> dataValueList = new List<string>();

            lock (mDataIntegrityLock)
            {
                // An unknown component or an unknown data name both end in an empty list;
                // TryGetValue sets the out variable to null on a miss, which is why it is
                // reassigned.
                if (mComponentNameToComponentDictionary.TryGetValue(componentName, out Component? component))
                {
                    if (!component.DataDictionary.TryGetValue(dataName, out dataValueList))
                    {
                        dataValueList = new List<string>();
                    }
                }

                // ToList copies the stored value list, so the caller cannot alter the component's
                // data through the returned list.
                return dataValueList.ToList();
            }
        }

        /// <summary>
        /// Returns a copy of the data names registered for the component, or an empty list when the
        /// name is unknown; names whose value lists have become empty are still included.
        /// </summary>
        public virtual IList<string> GetDataNamesForComponent(string componentName)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(GetDataNamesForComponent)}({componentName})"));
            }

            List<string> dataNameList = new List<string>();

            lock (mDataIntegrityLock)
            {
                if (mComponentNameToComponentDictionary.TryGetValue(componentName, out Component? component))
                {
                    dataNameList = component.DataDictionary.Keys.ToList();
                }
            }

            return dataNameList;
        }

        /// <summary>
        /// Return a list of components which implement a specific contract name and has a certain data name and data value
        /// </summary>
        /// <param name="contractName">The contract name</param>
        /// <param name="dataName">The data name</param>
        /// <param name="dataValue">The data value</param>
        /// <returns>List of components matching the query</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public virtual IList<IComponentBase> GetComponentsByDataValue(string contractName, string dataName, string dataValue)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(GetComponentsByDataValue)}({contractName}, {dataName}, {dataValue})"));
            }

            List<IComponentBase> componentList = new List<IComponentBase>();

            lock (mDataIntegrityLock)
            {
                // Only components registered under the contract are scanned; one matches if its
                // list for the data name holds a value equal to dataValue under invariant-culture
                // comparison, e.g. contract X with A {mode:[on]} and B {mode:[off]} queried for
                // mode=on returns only A.
                if (mContractNameToComponentDictionary.TryGetValue(contractName, out List<Component>? localComponentList))
                {
                    foreach (Component tmpComponent in localComponentList)
                    {
                        if (tmpComponent.DataDictionary.TryGetValue(dataName, out List<string>? dataValueList))
                        {
                            if (dataValueList.Any(tmpValue => string.Equals(dataValue, tmpValue, StringComparison.InvariantCulture)))
                            {
                                componentList.Add(tmpComponent.ComponentInterface);
                            }
                        }
                    }
                }
            }

            return componentList;
        }

        /// <summary>
        /// Return a list of all data values for components implementing the contract name and have a specific data name
        /// </summary>
        /// <param name="contractName">The contract name</param>
        /// <param name="dataName">The data name</param>
        /// <returns>List of data values</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public virtual IList<string> GetDataValuesByDataName(string contractName, string dataName)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(GetDataValuesByDataName)}({contractName}, {dataName})"));
            }

            List<string> dataValueList = new List<string>();
            lock (mDataIntegrityLock)
            {
                // Merges values across all components of the contract, keeping first-seen order
                // and dropping duplicates, e.g. A {ip:[1,2]} and B {ip:[2,3]} give [1,2,3].
                if (mContractNameToComponentDictionary.TryGetValue(contractName, out List<Component>? localComponentList))
                {
                    foreach (Component tmpComponent in localComponentList)
                    {
                        if (tmpComponent.DataDictionary.TryGetValue(dataName, out List<string>? tmpDataValueList))
                        {
                            foreach (string dataValue in tmpDataValueList)
                            {
                                if (!dataValueList.Contains(dataValue))
                                {
                                    dataValueList.Add(dataValue);
                                }
                            }
                        }
                    }
                }
            }

            return dataValueList;
        }

        /// <summary>
        /// Return a list of all data names for components implementing the contract name
        /// </summary>
        /// <param name="contractName">The contract name</param>
        /// <returns>List of data names</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public virtual IList<string> GetDataNamesByContract(string contractName)
        {
            if (IsDisposed)
            {
                throw new ObjectDisposedException(FormattableString.Invariant($"{nameof(ComponentService)}.{nameof(GetDataNamesByContract)}({contractName})"));
            }

            List<string> dataNameList = new List<string>();
            lock (mDataIntegrityLock)
            {
                // Same merge as GetDataValuesByDataName but over data names: each name appears
                // once, in the order first met while walking the contract's components.
                if (mContractNameToComponentDictionary.TryGetValue(contractName, out List<Component>? localComponentList))
                {
                    foreach (Component tmpComponent in localComponentList)
                    {
                        foreach (string tmpDataName in tmpComponent.DataDictionary.Keys)
                        {
                            if (!dataNameList.Contains(tmpDataName))
                            {
                                dataNameList.Add(tmpDataName);
                            }
                        }
                    }
                }
            }

            return dataNameList;
        }

        /// <summary>
        /// Actual implementation for adding a component into internal data structures.
        /// </summary>
        /// <param name="component">The component to add.</param>
        private void AddComponentToInternalStructures(IComponentBase component)
        {
            // A new entry with an empty data dictionary is built on every call, even if the name
            // is already registered; it is stored only in whichever index lacks this component.
            Component localComponent = new Component(component);

            if (!mComponentNameToComponentDictionary.ContainsKey(component.Name))
            {
                mComponentNameToComponentDictionary.Add(component.Name, localComponent);
            }

            if (!mContractNameToComponentDictionary.ContainsKey(component.ContractName))
            {
                mContractNameToComponentDictionary.Add(component.ContractName, new List<Component>() { localComponent });
            }
            else
            {
                // Duplicates in the contract list are detected by name with invariant-culture
                // equality, so re-adding a component with the same name and contract leaves the
                // list unchanged.
                bool alreadyExists = false;
                foreach (Component tmpComponent in mContractNameToComponentDictionary[component.ContractName])
                {
                    if (string.Equals(component.Name, tmpComponent.ComponentInterface.Name, StringComparison.InvariantCulture))
                    {
                        alreadyExists = true;
                    }
                }

                if (!alreadyExists)
                {
                    // Add the component to the existing list
                    mContractNameToComponentDictionary[component.ContractName].Add(localComponent);
                }
            }
        }

        /// <summary>
        /// Actual implementation for removing a component into internal data structures.
        /// </summary>
        /// <param name="component">The component to remove.</param>
        private void RemoveComponentFromInternalStructures(IComponentBase component)
        {
            // Removal from the name index is keyed on Name alone; removing an unknown name does
            // nothing and does not throw.
            mComponentNameToComponentDictionary.Remove(component.Name);

            // Remove from mContractNameToComponentDictionary
            if (mContractNameToComponentDictionary.ContainsKey(component.ContractName))
            {
                Component? foundComponent = null;
                foreach (Component tmpComp in mContractNameToComponentDictionary[component.ContractName])
                {
                    // The loop keeps the last entry whose name matches, and only that one entry is
                    // removed from the contract list.
                    if (string.Equals(component.Name, tmpComp.ComponentInterface.Name, StringComparison.InvariantCulture))
                    {
                        foundComponent = tmpComp;
                    }
                }

                if (foundComponent != null)
                {
                    mContractNameToComponentDictionary[component.ContractName].Remove(foundComponent);
                }
            }
        }

        #endregion +++ Methods +++

        #region +++ Dispose Pattern +++

        /// <summary>
        /// Gets a value indicating whether this instance is disposed.
        /// </summary>
        protected bool IsDisposed
        {
            get
            {
                // DisposeLock is separate from mDataIntegrityLock, so checking the disposed flag
                // never waits on index operations.
                lock (DisposeLock)
                {
                    return mDisposed;
                }
            }
        }

        /// <inheritdoc cref="IDisposable.Dispose"/>
        public void Dispose()
        {
            // Do not change this code. Put clean-up code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            // Finalization is suppressed because the cleanup path has already run through
            // Dispose(true).
            GC.SuppressFinalize(this);
        }

        // Use C# destructor syntax for finalization code.
        /// <inheritdoc cref="object.Finalize"/>
        ~ComponentService()
        {
            // The finalizer passes false, so the dictionaries are not cleared and only the
            // disposed flag is set.
            Dispose(disposing: false);
        }

        /// <summary>
        /// Implemented class dispose policy for unmanaged and managed resources.
        /// </summary>
        /// <param name="disposing">Indicates disposing or not.</param>
        protected virtual void Dispose(bool disposing)
        {
            lock (DisposeLock)
            {
                // IsDisposed takes DisposeLock again, which the same thread may do while already
                // holding it; this check makes repeated Dispose calls do nothing.
                if (!IsDisposed)
                {
                    if (disposing)
                    {
                        // Clearing both indexes drops the references to every registered component
                        // held by this service.
                        mComponentNameToComponentDictionary.Clear();
                        mContractNameToComponentDictionary.Clear();
                    }

                    mDisposed = true;
                }
            }
        }

        #endregion +++ Dispose Pattern +++
    }
}
