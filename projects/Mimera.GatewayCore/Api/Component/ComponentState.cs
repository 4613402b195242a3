using System.Runtime.Serialization;

namespace Mimera.GatewayCore.Api.Component

{
    /// <summary>
    /// The first ten values match AdapterState number for number (Undefined 0 through Warning 9),
    /// but from 10 on they part: 10 is Paused here and Aborted in AdapterState. Casting between the
    /// two by number is only sound for 0 to 9. Idle, Running, Stopped and Failed add no numbers and
    /// share 3, 4, 6 and 7.
    /// </summary>
    [DataContract]
    public enum ComponentState
    {
        /// <summary>
        /// The component is in an undefined state (prior to init or after unload).
        /// </summary>
        [EnumMember]
        Undefined,

        /// <summary>
        /// The component is initialized but not ruynning yet.
        /// </summary>
        [EnumMember]
        Init,

        /// <summary>
        /// The component is running but services may not be available yet (aka Starting).
        /// </summary>
        [EnumMember]
        Loaded,

        /// <summary>
        /// The component is running and all services are available/running
        /// </summary>
        [EnumMember]
        Ready,

        /// <summary>
        /// The component is activated (window visible or service running / spawning etc.)
        /// </summary>
        [EnumMember]
        Activated,

        /// <summary>
        /// The component is shutting down (takes a while and may raise Error messages with
        /// ComponentErrroCode.DeactivationFailure).
        /// </summary>
        [EnumMember]
        Deactivating,

        /// <summary>
        /// The component is shut down (window closed / service stopped etc.)
        /// The component is ready to be unloaded
        /// </summary>
        [EnumMember]
        Deactivated,

        /// <summary>
        /// A fatal error has occured. The component can no longer function. As soon as the 
        /// component proceed down it needs to enter the Undefined state before it can recover.
        /// E.g. trying to activate a fatal component will return an error.
        /// </summary>
        [EnumMember]
        FatalError,

        /// <summary>
        /// An error has occured that affects the current application (e.g. Sending information to
        /// receiver failed, activation failed due to hardware errors etc.).
        /// The Error won't get automatically resolved, but an administrator may be able to recover
        /// the system.
        /// </summary>
        [EnumMember]
        Error,

        /// <summary>
        /// This is a warning that indicates that the component is still functional but may be 
        /// limited. E.g. Display freezes after 20 Minutes or component restarts after 3 Minutes etc...
        /// The warning may be resolved automatically.
        /// </summary>
        [EnumMember]
        Warning,

        /// <summary>ComponentManager: the component paused (deployment item Paused).</summary>
        [EnumMember]
        Paused,

        /// <summary>ComponentManager: the component was interrupted (deployment item Interrupted).</summary>
        [EnumMember]
        Interrupted,

        /// <summary>ComponentManager: the component exited (deployment item Exited).</summary>
        [EnumMember]
        Exited,

        /// <summary>ComponentManager: the component took READY and idles until GO.</summary>
        Idle = Ready,

        /// <summary>ComponentManager: the component runs.</summary>
        Running = Activated,

        /// <summary>ComponentManager: the component stopped.</summary>
        Stopped = Deactivated,

        /// <summary>ComponentManager: the component failed; the gateway stops.</summary>
        Failed = FatalError
    }
}
