/*
 * Carries one named component's state transition to StateChanged handlers, pairing the state it
 * entered with the state it left.
 */
using System;

namespace Mimera.GatewayCore.Api.Component
{
    public class ComponentStateChangedEventArgs : EventArgs
    {
        public ComponentStateChangedEventArgs(string name, ComponentState newState, ComponentState oldState)
        {
            Name = name;
            NewState = newState;
            OldState = oldState;
        }

        /// <summary>
        /// Set only by the constructor and stored as given, with no null or equality checks.
        /// </summary>
        public string Name { get; private set; }
        public ComponentState NewState { get; private set; }
        public ComponentState OldState { get; private set; }
    }
}
