/*
 * Plain string properties describing one instrument, with no validation; GetInstrumentInformation
 * on the extended API returns this type.
 */
using UNICORNExtendedAPI;

namespace UNICORNExtendedAPI
{
    public class InstrumentInformation
    {
        public string SystemName { get; set; }
        public string HostName { get; set; }
        public string SystemType { get; set; }
        public string SerialNumber { get; set; }
        public string InstrumentConfiguration { get; set; }
    }
}
