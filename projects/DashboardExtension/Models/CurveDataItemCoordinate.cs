/*
 * One curve point, serialized as the JSON numbers x and y and held as single-precision floats.
 */
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    public class CurveDataItemCoordinate
    {
        [JsonProperty(PropertyName = "x")]
        public float XCoordinate { get; set; }

        [JsonProperty(PropertyName = "y")]
        public float YCoordinate { get; set; }
    }
}
