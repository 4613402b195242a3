using Mimera.GatewayCoreConfiguration.Validate.Signing;
using System;
using System.Collections.Generic;
using Mimera.GatewayCore.Api.Configuration;

namespace Mimera.GatewayCoreConfiguration.Validate
{
    /// <summary>
    /// Interface for validation of schema and libraries.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public interface IValidator : IDisposable
    {
        /// <summary>
        /// Validates the configuration and libraries.
        /// </summary>
        /// <param name="item"><see cref="GatewayItem"/>The <see cref="GatewayItem"/> to validate.</param>
        /// <param name="libraryFiles">The list of libraries to verify.</param>
        /// <returns>true if the provided list of libraries are successfully validated.</returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="OperationCanceledException"></exception>
        /// <exception cref="AggregateException"></exception>
        bool Validate(GatewayItem item, IList<string> libraryFiles);
    }
}
