/*
 * Event data for an adapter state change: the name and both states are fixed in the constructor,
 * as the setters are private.
 */
using System;

namespace Mimera.GatewayCore.Api.Adapter
{
    public class AdapterStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Argument order is new state first, then old state.
        /// </summary>
        public AdapterStateChangedEventArgs(string name, AdapterState newState, AdapterState oldState)
        {
            Name = name;
            NewState = newState;
            OldState = oldState;
        }
        public string Name {
            get;
            private set;
        }
        public AdapterState NewState
        {
            get;
            private set;
        }
        public AdapterState OldState
        {
            get;
            private set;
        }
    }
}
