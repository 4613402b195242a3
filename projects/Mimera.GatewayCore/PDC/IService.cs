#region Using Directives

using System;

#endregion

namespace Mimera.GatewayCore.PDC
{
	/// <summary>The common interface for all <see cref="IService"/>s.</summary>
	public interface IService : IDisposable
	{
		/// <summary>Initializes this instance of <see cref="IService"/> with the <paramref name="serviceHandler"/>.</summary>
		/// <param name="serviceHandler">The <see cref="IServicesHandler"/> for this instance.</param>
		void Initialize(IServicesHandler serviceHandler);
	}
}
