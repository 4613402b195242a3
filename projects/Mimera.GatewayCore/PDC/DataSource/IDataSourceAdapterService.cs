/*
 * Declares the service for data-source adapters. Adapters are registered and named data values are
 * attached to them. Lookups run both ways: from an adapter or a contract to its data names and
 * values, and from a contract plus a data name and value back to adapters.
 */
using System.Collections.Generic;
using Mimera.GatewayCore.Api.Adapter;

namespace Mimera.GatewayCore.PDC.DataSource
{
    public interface IDataSourceAdapterService : IService, System.IDisposable
    {
        string DataDirectoryPath { get; }
        
        /// <summary>
        /// Stop Request from Adapter for Gateway application.
        /// </summary>
        /// <param name="message">Stop Request Message</param>
        bool StopRequest(string message);

        void RegisterAdapter(IDataSourceAdapter adapter);

        void RegisterData(IDataSourceAdapter adapter, string dataName, string dataValue);

        IDataSourceAdapter GetAdapter(string adapterName);

        IList<IDataSourceAdapter> GetAdapters(string contractName);
        
        /// <summary>
        /// Selects adapters by a contract name together with a data name and value of the kind
        /// passed to RegisterData.
        /// </summary>
        IList<IDataSourceAdapter> GetAdaptersByData(string contractName, string dataName, string dataValue);

        IList<string> GetDataNamesByAdapter(string adapterName);
        
        IList<string> GetDataNamesByAdapterContract(string contractName);

        IList<string> GetDataValuesByAdapterDataName(string adapterName, string dataName);

        IList<string> GetDataValuesByContractDataName(string contractName, string dataName);

        IList<IDataSourceAdapter> GetAdapters(IList<string> capabilities);

        string GetAdapterInformation(IList<Api.Configuration.IDeploymentItem> adapterList);
    }
}
