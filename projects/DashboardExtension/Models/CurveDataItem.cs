using System.Collections.Generic;
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    /* Example format
    {
       "id": "630001",
       "name": "Chromatogram",
       "unitX": "ml",
       "unitY": "mAU",
       "coords": [
          {
            "x": "0",
            "y": "-0.0008827695691105493"
          }
       ]
    }

    */

    public class CurveDataItem
    {
        /// <summary>
        /// This list has no default value, so it stays null when the JSON has no "coords" key.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "unitX")]
        public string UnitX { get; set; }

        [JsonProperty(PropertyName = "unitY")]
        public string UnitY { get; set; }

        // The coordinates should follow the X variable format which could give the data points a timestamp or a volume..
        [JsonProperty(PropertyName = "coords")]
        public List<CurveDataItemCoordinate> CurveDataItemCoordinates { get; set; }

        /// <summary>
        /// The unit labels name the axes, e.g. ml on X and mAU on Y.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

    }
}
