/*
 * A named curve with separate x and y unit labels and a list of coordinate points, which Json.NET
 * writes under the short key coords.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CADashboard.Models
{
  public class CurveDataItem
  {
    [JsonProperty(PropertyName = "id")]
    public string Id { get; set; }
    [JsonProperty(PropertyName = "name")]
    public string Name { get; set; }
    [JsonProperty(PropertyName = "unitX")]
    public string UnitX { get; set; }
    [JsonProperty(PropertyName = "unitY")]
    public string UnitY { get; set; }
    [JsonProperty(PropertyName = "coords")]
    public List<CurveDataItemCoordinate> CurveDataItemCoordinates { get; set; }
  }
}
