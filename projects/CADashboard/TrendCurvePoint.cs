using Newtonsoft.Json;

namespace CADashboard
{
  /// <summary>
  /// Trend curve point, either to add to an existing curve, or to a
  /// new curve.
  /// </summary>
  public class TrendCurvePoint
  {
    /// <summary>
    /// Keys are single letters, so clients must read t, v and a rather than the property names.
    /// </summary>
    [JsonProperty(PropertyName = "t")]
    public float Time { get; set; }

    [JsonProperty(PropertyName = "v")]
    public float Volume { get; set; }

    [JsonProperty(PropertyName = "a")]
    public float Amplitude { get; set; }
  }
}
