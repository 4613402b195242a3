/*
 * Plain settable holder of instrument state: run start time, system state, method name, scout
 * index, block name, and instrument and database availability.
 */
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    class InstrumentStatus : IInstrumentStatus
    {
        public System.DateTimeOffset RunStartTime { get; set; }
        public SystemRunState SystemState {get ;set;}
        public string MethodName { get ; set ; }
        public int ScoutIndex { get ; set; }
        public string BlockName { get; set; }
        public bool InstrumentAvailable { get; set; }
        public bool DatabaseAvailable { get; set; }
    }
}
