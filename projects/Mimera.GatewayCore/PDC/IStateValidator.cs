#region Using Directives

using Mimera.GatewayCore.Api.Gateway;

#endregion

namespace Mimera.GatewayCore.PDC
{
	/// <summary>The interface for all state validator in GatewayCore.</summary>
	public interface IStateValidator
	{
		/// <summary>Initializes this instance of <see cref="IStateValidator"/>.</summary>
		void Initialize();

		/// <summary>Validates the requested state <paramref name="requestedState"/>.</summary>
		/// <param name="requestedState">The requested state <see cref="GatewayState"/>.</param>
		/// <returns>The <see cref="StateValidatorResult"/> representing the outcome of validation.</returns>
		StateValidatorResult IsGrantedTransition(GatewayState requestedState);
	}
}
