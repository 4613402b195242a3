using System;
using System.Collections.Generic;
using System.Globalization;
using Mimera.GatewayCore.Api.Gateway;
using Mimera.GatewayCore.PDC.Exceptions;
using Microsoft.Extensions.Logging;

namespace Mimera.GatewayCore.PDC
{
    /// <summary> Default implementation of a state validator. </summary>
    public class StateValidator : IStateValidator
    {
       
        /// <summary> Injected logger for the gateway executable. </summary>
        private readonly ILogger mRunLog;

        /// <summary> Injected logger for the GatewayCore. </summary>
        private readonly ILogger mCoreLog;

        /// <summary> A reference to the <see cref="IServicesHandler" />. </summary>
        private readonly IServicesHandler mServiceHandler;

        /// <summary> A flag to stipulate an unsafe behaviour. </summary>
        private bool mUnsafeBehaviour;


        /// <summary> Returns the validator pattern for all states </summary>
        /// <value> A dictionary holding two-bit string for all permitted state transitions. </value>
        private Dictionary<GatewayState, string> ValidatorPattern { get; set; }
        

        /// <summary> Initializes a new instance of a <see cref="StateValidator"/>. </summary>
        /// <param name="coreLog"> A log instance for the GatewayCore. </param>
        /// <param name="runLog"> A log instance for the gateway executable. </param>
        /// <param name="serviceHandler"> A reference to the <see cref="IServicesHandler" />. </param>
        public StateValidator(ILogger coreLog, ILogger runLog, IServicesHandler serviceHandler)
        {
            mCoreLog = coreLog;
            mRunLog = runLog;
            mServiceHandler = serviceHandler;
            mUnsafeBehaviour = false;
        }

        /// <summary> Initializes the <see cref="StateValidator"/>. </summary>
        public void Initialize()
        {
            // Initialize must run before IsGrantedTransition. Without it ValidatorPattern is null,
            // and every non-trivial request ends in GatewayFatalErrorException.
            try
            {
                SetValidatorPatterns();
            }
            catch (Exception e)
            {
                // The unsafe flag is never cleared. After any failure, every request for a
                // different state returns RequestUnsafe.
                mUnsafeBehaviour = true;
                var message = string.Format(CultureInfo.InvariantCulture, "An {0} occurred in {1}. Cause: {2}.",
                    nameof(Exception), nameof(Initialize), e);

                mCoreLog.LogCritical(message);
                throw new GatewayFatalErrorException(message, e);
            }
        }

        /// <summary> Validate the transition from the current <see cref="GatewayState"/> to the requested. </summary>
        /// <param name="requestedState">A requested <see cref="GatewayState"/> to validate</param>
        /// <returns>Returns an indication if validation is granted.</returns>
        public StateValidatorResult IsGrantedTransition(GatewayState requestedState)
        {
            try
            {
                var currentState = mServiceHandler.State;

                // This is checked before the unsafe flag, so same-state requests report
                // RequestNoChange even in unsafe mode.
                if (currentState == requestedState)
                {
                    return StateValidatorResult.RequestNoChange;
                }

                if (mUnsafeBehaviour)
                {
                    return StateValidatorResult.RequestUnsafe;
                }

                if (!ValidatorPattern.ContainsKey(currentState))
                {
                    mUnsafeBehaviour = true;
                    var message = string.Format(CultureInfo.InvariantCulture,
                        "{0} - Failed to validate transition from state {1} to state {2}.",
                        nameof(IsGrantedTransition), currentState, requestedState);

                    mRunLog.LogCritical(message);
                    throw new GatewayFatalErrorException(message);
                }

                // The row is chosen by the current state, and the character at (int)requestedState
                // decides: '1' grants, anything else rejects. Rows have 14 characters, so a value
                // of 14 or more throws IndexOutOfRangeException, which the catch turns into a
                // fatal error and unsafe mode.
                return ValidatorPattern[currentState][(int)requestedState].Equals('1') ? StateValidatorResult.RequestGranted : StateValidatorResult.RequestRejected;
            }
            catch (Exception e)
            {
                // This also wraps the GatewayFatalErrorException thrown above, which ends up as
                // the inner exception.
                mUnsafeBehaviour = true;
                var message = string.Format(CultureInfo.InvariantCulture, "An {0} occurred in {1}. Cause: {2}.",
                    nameof(Exception), nameof(IsGrantedTransition), e);

                mRunLog.LogCritical(message);
                throw new GatewayFatalErrorException(message, e);
            }
        }

        /// <summary> Set all validator patterns. </summary>
        private void SetValidatorPatterns()
        {
            try
            {
                // Each row needs one character per GatewayState value, in numeric order, and a row
                // for every current state. A new state means widening every row and adding one.
                ValidatorPattern = new Dictionary<GatewayState, string>()
                {
                    { GatewayState.Undefined, "01000000000010" },
                    { GatewayState.CreateServices, "00100000000010" },
                    { GatewayState.ServicesReady, "00010000000010" },
                    { GatewayState.Initializing, "00001000000010" },
                    { GatewayState.InitConfiguration, "00000100000010" },
                    { GatewayState.Initialized, "00000010000110" },
                    { GatewayState.DeployConfiguration, "00000001011110" },
                    { GatewayState.InitQueues, "00000000110010" },
                    { GatewayState.InitRouting, "00000000010010" },
                    { GatewayState.Loading, "00000000001111" },
                    { GatewayState.Loaded, "00000000000111" },
                    { GatewayState.Started, "00000000000011" },
                    { GatewayState.Terminating, "00000000000001" },
                    { GatewayState.Terminate, "00000000000000" },
                };
            }
            catch (Exception e)
            {
                mUnsafeBehaviour = true;
                var message = string.Format(CultureInfo.InvariantCulture, "An {0} occurred in {1}. Cause: {2}.",
                    nameof(Exception), nameof(SetValidatorPatterns), e);

                mCoreLog.LogCritical(message);
                throw new GatewayFatalErrorException(message, e);
            }
        }
    }
}
