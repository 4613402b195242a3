using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.GatewayCoreAbstractApi;
using System.Collections.Generic;

namespace Mimera.GatewayCore.Api.Gateway
{
    public interface IGatewayAdmin : IGateway, IGatewayCoreGeneralApi
    {
        /// <summary>
        /// Tell the gateway that a specific instance of an adapter is registered / initialized.
        /// </summary>
        void RegisterAdapter(IAdminAdapter adapter);

        /// <summary>
        /// Search the adapter list for the given adapter that has been registered / initialized
        /// </summary>
        /// <param name="name">The name of the adapter configured in the Gateway file</param>
        /// <returns>Instance of the adapter requested.</returns>
        IAdminAdapter GetAdapterByName(string name);

        /// <summary>
        /// Search the adapter list for the given adapter types that has been registered / initialized
        /// </summary>
        /// <param name="contractName">The name of the contract configured in the Gateway file</param>
        /// <returns>List of adapters found with the contract requested.</returns>
        IList<IAdminAdapter> GetAdapterByContract(string contractName);

        /// <summary>
        /// Search the list of adapters for a client adapter that has been registered / initialized
        /// </summary>
        /// <param name="name">The name of the adapter configured in the Gateway file</param>
        /// <returns>Instance of the adapter requested.</returns>
        IClientAdapter GetClientAdapterByAdapterName(string name);

        /// <summary>
        /// Search the adapter list for the given adapter that has been registered / initialized
        /// </summary>
        /// <param name="contractName">The name of the contract configured in the Gateway file</param>
        /// <returns>Instance of the adapter requested.</returns>
        IList<IClientAdapter> GetClientAdaptersByContractName(string contractName);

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
        /// <param name="dataName">Name with in the arbitrary list; unique within all other data names.</param>
        /// <returns>DataValue assigned to the dataName param.</returns>
        IList<string> GetDataSourceDataValuesForAdapterByDataName(string adapterName, string dataName);

        /// <summary>
        /// Write the configuration item that the adapter defined to the storage provider.
        /// </summary>
        /// <param name="adapterName">Name of the adapter; must match a name in the configuration section of the installation file.</param>
        /// <param name="configuration">ConfigurationItem value to store in the local repository.</param>
        /// <returns>True: read and write was successful; False: read problem or write problem</returns>
        bool SetAdapterConfiguration(string adapterName, ConfigItem configuration);

        /// <summary>
        /// Get the configuration item that the adapter defined.
        /// </summary>
        /// <param name="adapterName">Name of the adapter; must match a name in the configuration
        /// section of the installation file.</param>
        /// <returns>Configuration item of the element for the passed adapter name.</returns>
        ConfigItem GetDataSourceAdapterConfiguration(string adapterName);

        /// <summary>
        /// Write the configuration item that the adapter defined to the storage provider.
        /// </summary>
        /// <param name="adapterName">Name of the adapter; must match a name in the configuration section of the installation file.</param>
        /// <param name="configuration">ConfigurationItem value to store in the local repository.</param>
        /// <returns>True: read and write was successful; False: read problem or write problem</returns>
        bool SetDataSourceAdapterConfiguration(string adapterName, ConfigItem configuration);

        /// <summary>
        /// Get the configuration item that the adapter defined.
        /// </summary>
        /// <param name="adapterName">Name of the adapter; must match a name in the configuration
        /// section of the installation file.</param>
        /// <returns>Configuration item of the element for the passed adapter name.</returns>
        ConfigItem GetClientAdapterConfiguration(string adapterName);

        /// <summary>
        /// Write the configuration item that the adapter defined to the storage provider.
        /// </summary>
        /// <param name="adapterName">Name of the adapter; must match a name in the configuration section of the installation file.</param>
        /// <param name="configuration">ConfigurationItem value to store in the local repository.</param>
        /// <returns>True: read and write was successful; False: read problem or write problem</returns>
        bool SetClientAdapterConfiguration(string adapterName, ConfigItem configuration);

        /// <summary>
        /// Get the configuration item that the adapter defined.
        /// </summary>
        /// <returns>Configuration item of the element for the passed adapter name.</returns>
        ConfigItem GetConfiguration();

        /// <summary>
        /// Write the configuration item that the adapter defined to the storage provider.
        /// </summary>
        /// <param name="configuration">ConfigurationItem value to store in the local repository.</param>
        /// <returns>True: read and write was successful; False: read problem or write problem</returns>
        bool SetConfiguration(ConfigItem configuration);
    }
}
