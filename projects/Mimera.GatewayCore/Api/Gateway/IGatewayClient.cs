using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Component;
using Mimera.GatewayCore.Api.Configuration;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using System.Collections.Generic;

namespace Mimera.GatewayCore.Api.Gateway
{
    /// <summary>
    /// Gateway view for client adapters, built on IGateway. RegisterAdapterData may be called
    /// repeatedly with the same dataName, and each call supplies a further value. That is why the
    /// lookups by data name return lists. GetAdapter, GetAdapters and GetComponent have the same
    /// signatures in IGatewayDataSource, and GetAdapter and GetComponent also match
    /// IGatewayComponentManager. One public implementation can serve all of them only while those
    /// signatures stay identical. GetAdapters is documented to return an empty list rather than
    /// throw when nothing matches or an error occurs, so callers should treat an empty result as
    /// both cases.
    /// </summary>
    public interface IGatewayClient : IGateway, IGatewayCoreGeneralApi
    {
        /// <summary>
        /// Gets the information string for debugging.
        /// </summary>
        /// <returns>Formatted string of diagnostic logging data.</returns>
        string GetInformation();

        /// <summary>
        /// Tell the gateway that a specific instance of an adapter is registered / initialized.
        /// </summary>
        void RegisterAdapter(IClientAdapter adapter);

        /// <summary>
        /// Tell the gateway that adapter or adapter is setting some arbitrary data.
        /// </summary>
        /// <param name="adapter">The instance of IAdapter for the current process.</param>
        /// <param name="dataName">Name with in the arbitrary list; unique within all other data names.</param>
        /// <param name="dataValue">Value for the dataName; could be repeated over and over again.</param>
        void RegisterAdapterData(IClientAdapter adapter, string dataName, string dataValue);

        /// <summary>
        /// Search the list of adapters for a client adapter that has been registered / initialized
        /// </summary>
        /// <param name="name">The name of the adapter configured in the Gateway file</param>
        /// <returns>Instance of the adapter requested.</returns>
        IDataSourceAdapter GetDataSourceAdapterByAdapterName(string name);

        /// <summary>
        /// Search the adapter list for the given adapter types that has been registered / initialized
        /// </summary>
        /// <param name="contractName">The name of the contract configured in the Gateway file</param>
        /// <returns>List of adapters found with the contract requested.</returns>
        IList<IDataSourceAdapter> GetDataSourceAdaptersByContractName(string contractName);

        /// <summary>
        /// A generic call to persist an adapter setting to a given adapter instance.
        /// </summary>
        /// <param name="contractName">Name of the contract associated with all the given adapters</param>
        /// <param name="dataName">Name with in the arbitrary list; unique within all other data names.</param>
        /// <param name="dataValue">Value for the dataName; could be repeated over and over again.</param>
        /// <returns>List of DataSourceAdapter instances.</returns>
        IList<IDataSourceAdapter> GetDataSourceAdapterByDataValue(string contractName, string dataName, string dataValue);

        /// <summary>
        /// A generic call to persist an adapter setting to a given adapter instance.
        /// </summary>
        /// <param name="contractName">Name of the contract associated with all the given adapters</param>
        /// <returns>List of names found with registration.</returns>
        IList<string> GetDataSourceDataNamesByContract(string contractName);

        /// <summary>
        /// A generic call to persist an adapter setting to a given adapter instance.
        /// </summary>
        /// <param name="dataName">Name with in the arbitrary list; unique within all other data names.</param>
        /// <returns>DataValue assigned to the dataName param.</returns>
        IList<string> GetDataSourceDataValuesByDataName(string contractName, string dataName);

        /// <summary>
        /// Gets an instance of an adapter given the type and name.
        /// </summary>
        /// <param name="adapterType">The section in the configuration to search (adapters, "dataSources or clients").</param>
        /// <param name="adapterName">The name of the item in the configuration directly after the adapterType to find in the list.</param>
        /// <returns>The adapter is no longer needed.</returns>
        IAdapter GetAdapter(GatewayItem adapterType, string adapterName);

        /// <summary>
        /// Gets a list of instances based on dynamic contracts.
        /// </summary>
        /// <param name="capabilities">List of dynamic contracts the call is interested in.</param>
        /// <returns>List of the adapters containing the dynamic contract that was passed; empty list is not matches or errors occur.</returns>
        IList<IAdapter> GetAdapters(IList<string> capabilities);

        /// <summary>
        /// Gets an instance of a component in a Mode that is not ModeState.Error.
        /// </summary>
        /// <param name="componentName">The name of the component.</param>
        /// <returns>The component is no longer needed.</returns>
        IComponentBase GetComponent(string componentName);
    }
}
