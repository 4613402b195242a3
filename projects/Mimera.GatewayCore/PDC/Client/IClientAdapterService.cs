/*
 * Declares a service that keeps registered client adapters, lets named data values be stored
 * against an adapter, and finds adapters by adapter name, by contract name or by a list of
 * capabilities.
 */
using System.Collections.Generic;
using Mimera.GatewayCore.Api.Adapter;

namespace Mimera.GatewayCore.PDC.Client
{
    public interface IClientAdapterService : IService, System.IDisposable
    {
        string DataDirectoryPath { get; }
        
        /// <summary>
        /// Stop Request from Adapter for Gateway application.
        /// </summary>
        /// <param name="message">Stop Request Message</param>
        bool StopRequest(string message);

        void RegisterAdapter(IClientAdapter adapter);

        void RegisterAdapterData(IClientAdapter adapter, string dataName, string dataValue);

        IClientAdapter GetAdapter(string adapterName);

        IList<IClientAdapter> GetAdapters(string contractName);

        IList<IClientAdapter> GetAdapters(IList<string> capabilities);

        /// <summary>
        /// Builds a single string summary from the given list of deployment items.
        /// </summary>
        string GetAdapterInformation(IList<Api.Configuration.IDeploymentItem> adapterList);
    }
}
