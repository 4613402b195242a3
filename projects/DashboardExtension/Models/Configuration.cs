/*
 * Root of the dashboard settings JSON: the global server settings plus one entry per instrument,
 * matched by name at startup.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class Configuration
    {
        [JsonProperty(PropertyName = "instruments")]
        public List<InstrumentConfiguration> Instruments { get; set; }

        [JsonProperty(PropertyName = "global")]
        public GlobalConfiguration Global { get; set; }
    }
}
