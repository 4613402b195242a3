using System.Collections.Generic;
using Newtonsoft.Json;

namespace DashboardExtension.Models
{
    // ReSharper disable once IdentifierTypo
    public class Instrument
    {
        /// <summary>
        /// Backing fields for the lists. Each getter replaces a null field with a new empty list,
        /// so the lists never read as null and serialize as [] rather than null.
        /// </summary>
        private List<SystemMethodInfo> mSystemMethodInfo;
        private List<Extension> mExtension;
        private List<RunData> mRunData;
        private List<User> mUsers;
        private List<SystemState> mSystemStates;
        private List<Alert> mAlerts;

        [JsonProperty(PropertyName = "id")]
        public string Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "image")]
        public string Image { get; set; }

        [JsonProperty(PropertyName = "location")]
        public string Location { get; set; }

        [JsonProperty(PropertyName = "url")]
        public string Url { get; set; }

        /// <summary>
        /// Heartbeat is plain text and is not parsed here.
        /// </summary>
        [JsonProperty(PropertyName = "heartbeat")]
        public string Heartbeat { get; set; }

        [JsonProperty(PropertyName = "group")]
        public string Group { get; set; }

        /*
         *  Alerts example format: <List> alerts  follows the heartbeat
         "alerts": [
            {
              "timeStamp": "2020-04-09T11:18:23Z",
              "type": "Error",
              "message": "test"
            }
          ]
         */

        [JsonProperty(PropertyName = "alerts")]
        public List<Alert> Alerts
        {
            // Json.NET reads this getter first, so incoming items are appended to the list it
            // returns. Assigning null is harmless because the next get creates an empty list.
            get => mAlerts ?? (mAlerts = new List<Alert>());
            // Callers outside the assembly cannot replace the list. They can only change the list
            // they get. Json.NET can still use this setter because of the JsonProperty attribute.
            internal set => mAlerts = value;
        }

        /*
         *  SystemStates example format: <List> systemstates  follows the systemstates
         "systemstates": [
          {
            "key": "Run state",
            "value": "Idle"
          },
          {
            "key": "Pressure",
            "value": "up to 300 bar"
          }
         */

        [JsonProperty(PropertyName = "systemStates")]
        public List<SystemState> SystemStates
        {
            // Serialized under the key systemStates. Entries are free-form key/value text such as
            // "Run state" = "Idle".
            get => mSystemStates ?? (mSystemStates = new List<SystemState>());
            internal set => mSystemStates = value;
        }

        /*
         *  Users example format: <List> users  follows the heartbeat
         "users": [
            {
              "name": "Account Name",
              "access": "Operator"
            },
          ]
         */

        [JsonProperty(PropertyName = "users")]
        public List<User> Users
        {
            get => mUsers ?? (mUsers = new List<User>());
            internal set => mUsers = value;
        }

        /*
         *  SystemMethodInfo example format: <List> systemMethodInfo  follows the systemStates
         "systemMethodInfo": [
          {
            "key": "Method running",
            "value": "change_method"
          },
          {
            "key": "Review method",
            "value": "none loaded"
          }
         */

        [JsonProperty(PropertyName = "systemMethodInfo")]
        public List<SystemMethodInfo> SystemMethodInfo
        {
            get => mSystemMethodInfo ?? (mSystemMethodInfo = new List<SystemMethodInfo>());
            // Only this class and Json.NET, through the attribute, can replace this list.
            private set => mSystemMethodInfo = value;
        }

        /*
         *  Extensions example format: "extensions" <List> [ { "key": <string>, "active": true|false }]
         "extensions": [
            {
              "key": "Chromatography",
              "active": true
            },
            {
              "key": "FlexControl",
              "active": true
            }
          ]
         */

        [JsonProperty(PropertyName = "extensions")]
        public List<Extension> Extensions
        {
            get => mExtension ?? (mExtension = new List<Extension>());
            private set => mExtension = value;
        }

        /*
         *  RunData example format:
         "runData": [
            {
              "key": "method name",
              "value": "MyChangedMethod",
              "unit": ""
            },
            {
              "key": "Allow failed runs",
              "value": "false",
              "unit": ""
            },
            {
              "key": "Failed",
              "value": "1",
              "unit": ""
            }
          ]
         */

        [JsonProperty(PropertyName = "runData")]
        public List<RunData> RunData
        {
            // Entries are key/value/unit text triples.
            get => mRunData ?? (mRunData = new List<RunData>());
            internal set => mRunData = value;
        }

        [JsonProperty(PropertyName = "remoteControl")]
        public string RemoteControl { get; set; }

        /// <summary>
        /// This constructor creates the lists up front. SystemStates and Extensions are not set
        /// here and get their lists on first read.
        /// </summary>
        public Instrument()
        {
            Alerts = new List<Alert>();
            RunData = new List<RunData>();
            SystemMethodInfo = new List<SystemMethodInfo>();
            Users = new List<User>();
            RunData = new List<RunData>();
        }
    }
}
