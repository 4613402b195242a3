/*
 * Holds offline, idle and running figures plus a validity flag that defaults to false when it is
 * not passed. Clone returns a separate instance with the same four values, so later edits to one
 * do not affect the other.
 */
using UNICORNExtendedAPI;

namespace UNICORNExtended
{
    public class InstrumentUtilization : IInstrumentUtilization
    {
        public double Offline { get; set; }
        public double Idle { get; set; }
        public double Running { get; set; }
        public bool Valid { get; set; }

        public InstrumentUtilization(double offline, double idle, double running, bool valid = false)
        {
            Offline = offline;
            Idle = idle;
            Running = running;
            Valid = valid;
        }
        public IInstrumentUtilization Clone()
        {
            return new InstrumentUtilization(Offline, Idle, Running, Valid);
        }
    }
}
