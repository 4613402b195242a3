/*
 * Describes one trend curve: only the name and the three unit labels reach JSON, under the short
 * keys name, tUnit, vUnit and aUnit, while the id, precisions, enabled flag, data type and
 * frequency are ignored by Json.NET.
 */
using Newtonsoft.Json;
using UNICORNExtendedAPI;

namespace CADashboard
{
  /// <summary>
  /// Holds the curve definition for an UEC curve.
  /// </summary>
  public class TrendCurveDefinition
  {
    [JsonIgnore]
    public int Id { get; set; }

    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }

    [JsonProperty(PropertyName = "tUnit")]
    public string TimeUnit { get; set; }

    [JsonProperty(PropertyName = "vUnit")]
    public string VolumeUnit { get; set; }

    [JsonProperty(PropertyName = "aUnit")]
    public string AmplitudeUnit { get; set; }

    [JsonIgnore]
    public int AmplitudePrecision { get; set; }

    [JsonIgnore]
    public int VolumePrecision { get; set; }

    [JsonIgnore]
    public int TimePrecision { get; set; }

    [JsonIgnore]
    public bool Enabled { get; set; }

    /// <summary>
    /// Typed with CurveDataTypeName from UNICORNExtendedAPI, which is why that namespace is
    /// imported.
    /// </summary>
    [JsonIgnore]
    public CurveDataTypeName CurveDataType { get; set; }
    [JsonIgnore]
    public double DataFrequency { get; set; }
  }
}
