#region Using Directives

using System.Collections.Generic;
using Mimera.GatewayCore.Api.Adapter;
using Mimera.GatewayCore.Api.Configuration;

#endregion

namespace Mimera.GatewayCore.PDC.Admin
{
	/// <summary>The interface of AdminAdapterService.</summary>
	public interface IAdminAdapterService : IService
	{
		/// <summary>Gets the path to the data directory of the Gateway.</summary>
		string DataDirectoryPath { get; }

		/// <summary>Stops the process of the gateway and sets the message as the termination reason.</summary>
		/// <param name="message">The message to be set as the termination reason.</param>
		/// <returns>True if the operation succeeds.</returns>
		bool StopRequest(string message);

		/// <summary>Registers a <see cref="IAdminAdapter"/>.</summary>
		/// <param name="adapter">The <see cref="IAdminAdapter"/> to be registered.</param>
		void RegisterAdapter(IAdminAdapter adapter);

		/// <summary>Gets the <see cref="IAdminAdapter"/> with the specified <paramref name="adapterName"/>.</summary>
		/// <param name="adapterName">The name of the <see cref="IAdminAdapter"/>.</param>
		/// <returns>The <see cref="IAdminAdapter"/> with the specified <paramref name="adapterName"/>.</returns>
		IAdminAdapter GetAdapter(string adapterName);

		/// <summary>Gets all <see cref="IAdminAdapter"/> with the contract name <paramref name="contractName"/>.</summary>
		/// <param name="contractName">The contract name of the <see cref="IAdminAdapter"/>.</param>
		/// <returns>The <see cref="IList{T}"/> of <see cref="IAdminAdapter"/> with the contract name <paramref name="contractName"/>.</returns>
		IList<IAdminAdapter> GetAdapters(string contractName);

		/// <summary>Gets all <see cref="IAdminAdapter"/> with one of the capabilities <paramref name="capabilities"/>.</summary>
		/// <param name="capabilities">The capabilities of the <see cref="IAdminAdapter"/>.</param>
		/// <returns>The <see cref="IList{T}"/> of <see cref="IAdminAdapter"/> with one of the capabilities <paramref name="capabilities"/>.</returns>
		IList<IAdminAdapter> GetAdapters(IList<string> capabilities);

		/// <summary>Gets the information of all <see cref="IAdapter"/> as string.</summary>
		/// <param name="adapterList">The name list of <see cref="IAdapter"/>.</param>
		/// <returns>The information of all <see cref="IAdapter"/> as string.</returns>
		string GetAdapterInformation(IList<IDeploymentItem> adapterList);
	}
}
