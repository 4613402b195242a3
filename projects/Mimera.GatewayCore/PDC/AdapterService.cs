using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Logging;

using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.PDC.Exceptions;

namespace Mimera.GatewayCore.PDC {

    /// <summary>
    /// A service providing storage and retrieval for all adapters on the current Gateway node.
    /// </summary>
    public class AdapterService : IDisposable {

        /// <summary>
        /// Pairs a stored adapter with its data, a map from data name to values. AddAdapterData
        /// keeps the values under each name free of duplicates.
        /// </summary>
        internal class Adapter {

            public IAdapter AdapterInterface { get; }
            public Dictionary<string, List<string>> DataDictionary { get; }

            public Adapter(IAdapter adapter) {
                AdapterInterface = adapter;
                DataDictionary = new Dictionary< string, List<string> > ();
            }
        }

        /// <summary>
        /// This lock is static, so every AdapterService instance, including derived ones,
        /// serializes on the same lock.
        /// </summary>
        private static readonly object mDataIntegrityLock = new object ();
        /// <summary>
        /// Keyed by IAdapter.Name with the default string comparer. Lookups go by name, never by
        /// instance.
        /// </summary>
        private readonly Dictionary<string, Adapter> mAdapterNameToAdapterDictionary = new Dictionary<string, Adapter>();
        /// <summary>
        /// The lists hold the same Adapter objects as the name dictionary, so data added through a
        /// name lookup is seen by the contract queries.
        /// </summary>
        private readonly Dictionary<string, List<Adapter>> mContractNameToAdapterDictionary = new Dictionary<string, List<Adapter>>();

        private readonly ILogger mCoreLog;

        /// <summary>
        /// This lock guards only the disposed flag. Monitor locks are reentrant, so Dispose can
        /// read IsDisposed while holding it.
        /// </summary>
        protected object LockDispose { get; } = new object ();
        private bool mDisposed = false;

        /// <summary>
        /// Constructs a new AdapterService using the passed in logger.
        /// </summary>
        /// <param name="coreLog">A logger for ILogger interface</param>
        public AdapterService (ILogger coreLog) {
            mCoreLog = coreLog;
        }

        /// <summary>
        /// Adds the given adapter accessible by name to internal structure.
        /// </summary>        
        /// <param name="adapter">IAdapter interface to add</param>
        public virtual void AddAdapter (IAdapter adapter) {
            // The disposed check sits outside the try, so ObjectDisposedException reaches the
            // caller unwrapped. Failures inside the try, including a null adapter, come out as
            // GatewayServiceException.
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(AddAdapter)}({adapter})");
            }

            try {
                if (adapter == null) {
                    throw new ArgumentNullException ($"Argument \"{nameof(adapter)}\" is null for method {nameof(AddAdapter)}.");
                }

                lock (mDataIntegrityLock) {
                    AddAdapterToInternalStructures (adapter);
                }
            }
            catch (Exception except) {
                mCoreLog?.LogCritical (except, $"{nameof(Exception)} occurred in method {nameof(AddAdapter)}.");
                throw new GatewayServiceException ($"{nameof(Exception)} occurred in method {nameof(AddAdapter)}.", mCoreLog, LogLevel.Critical, except);
            }
        }


        /// <summary>
        /// Removes the given adapter from internal structures
        /// </summary>
        /// <param name="adapter">IAdapter interface to remove</param>
        public virtual void RemoveAdapter (IAdapter adapter) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(RemoveAdapter)}({adapter})");
            }

            try {
                if (adapter == null) {
                    throw new ArgumentNullException ($"Argument \"{nameof(adapter)}\" is null for method {nameof(RemoveAdapter)}.");
                }

                lock (mDataIntegrityLock) {
                    RemoveAdapterFromInternalStructures (adapter);
                }
            }
            catch (Exception except) {
                mCoreLog?.LogCritical (except, $"{nameof(Exception)} occurred in method {nameof(RemoveAdapter)}.");
                throw new GatewayServiceException ($"{nameof(Exception)} occurred in method {nameof(RemoveAdapter)}.", mCoreLog, LogLevel.Critical, except);
            }
        }


        /// <summary>
        /// Adds a name and value pair to the given adapter's data
        /// </summary>
        /// <param name="adapter">IAdapter interface to add data</param>
        /// <param name="dataName">Name of the data to add</param>
        /// <param name="dataValue">Value of the data to add</param>
        public virtual void AddAdapterData (IAdapter adapter, string dataName, string dataValue) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(AddAdapterData)}({adapter}, {dataName}, {dataValue})");
            }

            try {
                if (adapter == null) {
                    throw new ArgumentNullException ($"Argument \"{nameof(adapter)}\" is null for method {nameof(AddAdapterData)}.");
                }

                lock (mDataIntegrityLock) {
                    // An adapter that was never added only logs a warning; nothing is thrown and
                    // no data is stored.
                    var adapterInStructure = mAdapterNameToAdapterDictionary.TryGetValue (adapter.Name, out var adapterDetails);

                    if (!adapterInStructure) {
                        mCoreLog.LogWarning ($"Adapter {adapter.Name} was not found in method {nameof(AddAdapterData)}.");
                        return;
                    }            

                    // Values keep insertion order, and a repeated value is ignored. A null
                    // dataName makes the dictionary throw, which is then wrapped.
                    var tmpVal = adapterDetails.DataDictionary.TryGetValue (dataName, out var tmpList);
                    if (!tmpVal) {
                        adapterDetails.DataDictionary.Add (dataName, new List<string> { dataValue });
                    }
                    else {
                        if (!tmpList.Contains (dataValue)) {
                            tmpList.Add (dataValue);
                        }
                    }
                }
            }
            catch (Exception except) {
                mCoreLog?.LogCritical (except, $"{nameof(Exception)} occurred in method {nameof(AddAdapterData)}.");
                throw new GatewayServiceException ($"{nameof(Exception)} occurred in method {nameof(AddAdapterData)}.", mCoreLog, LogLevel.Critical, except);
            }
        }


        /// <summary>
        /// Removes a name and value pair from an adapter's data.
        /// </summary>
        /// <param name="adapter">IAdapter interface to remove data from</param>
        /// <param name="dataName">Name of data to remove</param>
        /// <param name="dataValue">Value of data to remove</param>
        public virtual void RemoveAdapterData (IAdapter adapter, string dataName, string dataValue) {
            // This method has no try/catch, so any failure propagates unwrapped. A null adapter
            // only logs a warning.
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(RemoveAdapterData)}({adapter}, {dataName}, {dataValue})");
            }

            if (adapter == null) {
                mCoreLog.LogWarning ($"{nameof(RemoveAdapterData)} was called with argument {nameof(adapter)} as null");
                return;
            }

            lock (mDataIntegrityLock) {
                if (!mAdapterNameToAdapterDictionary.TryGetValue (adapter.Name, out var adapterDetails)) {
                    mCoreLog.LogWarning ($"{nameof(RemoveAdapterData)}, tried to remove data from an adapter which has not been added to the {nameof(AdapterService)}");
                    return;
                }

                // Removing the last value leaves an empty list under the name, so the name still
                // appears in GetDataNamesForAdapter and GetDataNamesByContract.
                if (adapterDetails.DataDictionary.TryGetValue (dataName, out var adapterData) && adapterData.Contains (dataValue)) {
                    adapterData.Remove (dataValue);
                }
            }
        }


        /// <summary>
        /// Retrieves an adapter given its name.
        /// </summary>
        /// <param name="adapterName">Name of adapter to retrieve</param>
        /// <returns>The IAdapter interface with the given adapter Name, null if adapter with given name not in internal structures</returns>
        public virtual IAdapter GetAdapterByName (string adapterName) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(GetAdapterByName)}({adapterName})");
            }

            lock (mDataIntegrityLock) {
                // A null adapterName makes TryGetValue throw ArgumentNullException, and it is not
                // wrapped here.
                if (!mAdapterNameToAdapterDictionary.TryGetValue (adapterName, out var details)) {
                    return null;
                }

                return details.AdapterInterface;
            }
        }


        /// <summary>
        /// Retrieves a list of adapters for a given contract.
        /// </summary>
        /// <param name="contractName">Contract name of the adapters to retrieve</param>
        /// <returns>A list of IAdapter interfaces with the given contract Name, empty list if adapter(s) with given contract name not in internal structures</returns>
        public virtual IList<IAdapter> GetAdapterByContract (string contractName) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(GetAdapterByContract)}({contractName})");
            }

            // The result is a new list filled under the lock, so callers can iterate it without
            // holding the lock.
            var retAdapters = new List<IAdapter> ();
            lock (mDataIntegrityLock) {
                if (mContractNameToAdapterDictionary.TryGetValue (contractName, out var adaptersByContractName)) {                
                    retAdapters.AddRange (adaptersByContractName.Select (tmpAdapter => tmpAdapter.AdapterInterface));
                }
            }

            return retAdapters;
        }


        /// <summary>
        /// Retrieves a list of adapters with the given capabilities.
        /// </summary>
        /// <param name="capabilities">Capabilities of the adapters to retrieve</param>
        /// <returns>A list of IAdapter interfaces with the given capabilities Name, empty list if adapter(s) with given capabilities not in internal structures</returns>
        public virtual IList<IAdapter> GetAdaptersByCapabilities(IList<string> capabilities) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(GetAdaptersByCapabilities)}({capabilities})");
            }

            var retAdapters = new List<IAdapter> ();
            lock (mDataIntegrityLock) {
                foreach (var kvPair in mAdapterNameToAdapterDictionary) {
                    // GetCapabilities runs on each adapter while the shared static lock is held. A
                    // match needs only one common capability: adapter {"a","b"} against request
                    // {"b"} is returned. An empty request returns nothing.
                    var adapterCapabilities = kvPair.Value.AdapterInterface.GetCapabilities ();
                    if (adapterCapabilities.Any (capability => capabilities.Contains (capability))) {
                        retAdapters.Add (kvPair.Value.AdapterInterface);
                    }
                }
            }

            return retAdapters;
        }


        /// <summary>
        /// Retrieves the list of data values for a given adapter.
        /// </summary>
        /// <param name="adapterName">Name of adapter to retrieve the data for</param>
        /// <param name="dataName">Name of data to retrieve data values for given data name</param>
        /// <returns>List of data values for given data name, empty if none found</returns>
        public virtual IList<string> GetDataValuesForAdapter (string adapterName, string dataName) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(GetDataValuesForAdapter)}({adapterName}, {dataName})");
            }

            var retList = new List<string> ();
            lock (mDataIntegrityLock) {
                // There are three cases. If the adapter is missing, retList stays the empty list
                // from above. If it is found without dataName, TryGetValue sets retList to null,
                // so it is replaced. If both are found, retList is the stored list itself.
                if (mAdapterNameToAdapterDictionary.TryGetValue (adapterName, out var adapter) && !adapter.DataDictionary.TryGetValue (dataName, out retList)) {
                    retList = new List<string> ();
                }

                // The copy is taken inside the lock so the caller never holds the internal list.
                return retList.ToList ();
            }
        }


        /// <summary>
        /// Retrieves the list of data names for a given adapter.
        /// </summary>
        /// <param name="adapterName">Name of adapter to retrieve the data for</param>
        /// <returns>List of data names for given adapter, empty list if adapter not found</returns>
        public virtual IList<string> GetDataNamesForAdapter (string adapterName) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(GetDataNamesForAdapter)}({adapterName})");
            }

            var retList = new List<string>();
            lock (mDataIntegrityLock) {
                if (mAdapterNameToAdapterDictionary.TryGetValue (adapterName, out var adapter)) {
                    // Keys.ToList gives a snapshot; later data changes do not reach the returned
                    // list.
                    retList = adapter.DataDictionary.Keys.ToList();                
                }
            }

            return retList;
        }


        /// <summary>
        /// Retrieves an adapter by a data name and value under the given contract name.
        /// </summary>
        /// <param name="contractName">Contract name of the adapter to retrieve</param>
        /// <param name="dataName">Data name of the adapter to retrieve</param>
        /// <param name="dataValue">Data value of the adapter to retrieve</param>
        /// <returns>The IAdapter interface with the given attributes, empty list if no adapter with corresponding attribtues found</returns>
        public virtual IList<IAdapter> GetAdapterByDataValue (string contractName, string dataName, string dataValue) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(GetAdapterByDataValue)}({contractName}, {dataName}, {dataValue})");
            }

            var retAdapters = new List<IAdapter> ();
            lock (mDataIntegrityLock) {
                if (!mContractNameToAdapterDictionary.TryGetValue (contractName, out var adapterList)) return retAdapters;
                foreach (var tmpAdapter in adapterList) {
                    if (tmpAdapter.DataDictionary.TryGetValue (dataName, out var dataValues)) {
                        // Values are matched with InvariantCulture comparison, while
                        // AddAdapterData dedups with List.Contains. Each adapter is added at most
                        // once even if several of its values match.
                        if (dataValues.Any (tmpValue => string.Equals (dataValue, tmpValue, StringComparison.InvariantCulture))) {
                            retAdapters.Add (tmpAdapter.AdapterInterface);
                        }
                    }
                }            
            }

            return retAdapters;
        }


        /// <summary>
        /// Retrieves a list of data values for a given contract and data name.
        /// </summary>
        /// <param name="contractName">Contract name of the adapters to check</param>
        /// <param name="dataName">Data name of the data to retrieve values for</param>
        /// <returns>List of data values for adapters of the given contract, empty list if no adapter with corresponding attribtues found</returns>
        public virtual IList<string> GetDataValuesByDataName (string contractName, string dataName) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(GetDataValuesByDataName)}({contractName}, {dataName})");
            }

            var retDataValues = new List<string> ();
            lock (mDataIntegrityLock) {
                if (!mContractNameToAdapterDictionary.TryGetValue (contractName, out var adapterList)) return retDataValues;
                foreach (var tmpAdapter in adapterList) {
                    if (tmpAdapter.DataDictionary.TryGetValue (dataName, out var dataValues)) {
                        foreach (var tmpValue in dataValues) {
                            // Values are distinct across all adapters of the contract, in
                            // first-seen order. Contains is linear, so the cost grows with the
                            // square of the value count.
                            if (!retDataValues.Contains (tmpValue)) {
                                retDataValues.Add(tmpValue);
                            }
                        }
                    }
                }
            }
            
            return retDataValues;
        }


        /// <summary>
        /// Retrieves a list of all data names for a given contract.
        /// </summary>
        /// <param name="contractName">Contract name of the adapters to check</param>
        /// <returns>List of data names for adapters of the given contract, empty list if contract not found</returns>
        public virtual IList<string> GetDataNamesByContract (string contractName) {
            if (IsDisposed) {
                throw new ObjectDisposedException ($"{nameof(AdapterService)}.{nameof(GetDataNamesByContract)}({contractName})");
            }

            var retDataNames = new List<string> ();
            lock (mDataIntegrityLock) {
                if (!mContractNameToAdapterDictionary.TryGetValue (contractName, out var adapterList)) return retDataNames;
                foreach (var tmpAdapter in adapterList) {
                    foreach (var tmpName in tmpAdapter.DataDictionary.Keys) {
                        if (!retDataNames.Contains (tmpName)) {
                            retDataNames.Add(tmpName);
                        }
                    }
                }            
            }

            return retDataNames;
        }


        private void AddAdapterToInternalStructures (IAdapter adapter) {
            // The wrapper is created before the checks. When the name is already present, the
            // existing entry and its data stay, and this wrapper is used only where the contract
            // list lacks the name.
            var adapterInternal = new Adapter (adapter);

            // Add adapter to the adapter name dictionary.
            if (!mAdapterNameToAdapterDictionary.ContainsKey (adapter.Name)) {
                mAdapterNameToAdapterDictionary.Add (adapter.Name, adapterInternal);
            }

            // Add adapter to contract name dictionary.
            if (!mContractNameToAdapterDictionary.ContainsKey (adapter.ContractName)) {
                mContractNameToAdapterDictionary.Add (adapter.ContractName, new List<Adapter> { adapterInternal });
            }
            else {
                var exists = false;
                // If the list contains more than one adapter then ensure each adapter added is unique
                foreach (var tmpAdapter in mContractNameToAdapterDictionary[adapter.ContractName]) {
                    // Uniqueness inside a contract list is by adapter name with InvariantCulture
                    // comparison, not by instance.
                    if (string.Equals(adapter.Name, tmpAdapter.AdapterInterface.Name, StringComparison.InvariantCulture)) {
                        exists = true;
                    }
                }

                if (!exists) {
                    mContractNameToAdapterDictionary[adapter.ContractName].Add (adapterInternal);
                }
            }
        }


        private void RemoveAdapterFromInternalStructures (IAdapter adapter) {
            // Remove adapter from adapter name dictionary
            mAdapterNameToAdapterDictionary.Remove (adapter.Name);

            // Remove adapter from contract name dictionary.
            if (mContractNameToAdapterDictionary.ContainsKey (adapter.ContractName)) {
                Adapter adapterToRemove = null;
                foreach (var tmpAdapter in mContractNameToAdapterDictionary[adapter.ContractName]) {
                    if (string.Equals (adapter.Name, tmpAdapter.AdapterInterface.Name, StringComparison.InvariantCulture)) {
                        adapterToRemove = tmpAdapter;
                    }
                }

                // An emptied contract list stays as a key. GetAdapterByContract then returns an
                // empty list, the same as for an unknown contract.
                if (adapterToRemove != null) {
                    mContractNameToAdapterDictionary[adapter.ContractName].Remove(adapterToRemove);
                }
            }
        }

        /// <summary>
        /// Derived classes check this before every operation.
        /// </summary>
        protected bool IsDisposed {
            get {
                lock (LockDispose) {
                    return mDisposed;
                }
            }
        }

        /// <summary>
        /// Public implementation of Dispose pattern callable by consumers.
        /// </summary>
        public void Dispose () {
            Dispose (true);
            GC.SuppressFinalize (this);
        }  


        /// <summary>
        /// The finalizer passes false, so only the flag is set. The dictionaries are not touched
        /// from the finalizer thread.
        /// </summary>
        ~AdapterService () {
            Dispose(false);
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing">true disposing managed resources, false otherwise</param>
        protected virtual void Dispose (bool disposing) {
            lock (LockDispose) {
                // A second Dispose does nothing. The clearing is skipped when disposing is false.
                if (!IsDisposed) {
                    if (disposing) {
                        mAdapterNameToAdapterDictionary.Clear();
                        mContractNameToAdapterDictionary.Clear();
                    }

                    mDisposed = true;
                }
            }
        }
    }
}
