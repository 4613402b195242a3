using Newtonsoft.Json;
using System.Collections.Generic;

namespace CADashboard
{
  public class CurveDataContainer
  { 
    // not serialized by Json .Net, either the parent of the instrument
    // or the child is serialized.
    [JsonIgnore]
    public string InstrumentId { get; private set; }

    /// <summary>
    /// This list has no setter, so after construction it can only be changed in place, never
    /// replaced.
    /// </summary>
    [JsonProperty(PropertyName = "curveData")]
    public List<TrendCurveData> CurveData { get; }

    [JsonProperty(PropertyName = "curveDefinition")]
    public TrendCurveDefinition CurveDefinition { get; set; }
  }
}
