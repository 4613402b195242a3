#region Using Directives

#endregion

namespace Mimera.GatewayCore.PDC
{
	/// <summary>Specifies identifiers to interpret a result of a <see cref="IStateValidator.IsGrantedTransition"/>.</summary>
	public enum StateValidatorResult
	{
		/// <summary>The requested transition is granted.</summary>
		RequestGranted,

		/// <summary>The requested transition matches the current state.</summary>
		RequestNoChange,

		/// <summary>The requested transition is not valid.</summary>
		RequestRejected,

		/// <summary>The requested transition is not permitted.</summary>
		RequestUnsafe
	}
}
