using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace CADashboard
{
  /// <summary>
  /// Points in a curves, some added attributes for additional information
  /// useful during redefinition but not used by to show the curve.
  /// </summary>
  public class TrendCurveData
  {
    /// <summary>
    /// Id, CompleteCurve and TimeStamp are bookkeeping only; of this class, only curvePoints is
    /// written to JSON.
    /// </summary>
    [JsonIgnore]
    public int Id { get; set; }

    /// <summary>
    /// If the curve may be appended, but is not yet complete, set this to false.
    /// </summary>
    [JsonIgnore]
    public bool CompleteCurve { get; set; }

    /// <summary>
    /// The run-time the curve was modified/added.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset TimeStamp { get; set; }

    [JsonProperty(PropertyName = "curvePoints")]
    public List<TrendCurvePoint> CurvePoints { get; set; }
  }
}
