using System.Collections.Generic;
using Newtonsoft.Json;
using Rhino.Geometry;

namespace CollabFab
{
    /// <summary>
    /// Top-level frame exchanged with the server; Type tells the receiver which optional sections
    /// to read.
    /// </summary>
    public class Message
    {   
        /// <summary>
        /// List of units in the frame
        /// </summary>
        [JsonProperty("units")]
        public IEnumerable<Unit>? Units { get; set; } = null;

        /// <summary>
        /// Input update as Rhino Plane for 3D coordinate systems.
        /// This bridges JSON array format with Rhino's native Plane type.
        /// </summary>
        [JsonIgnore] // Prevent serialization of the nullable type
        [System.Text.Json.Serialization.JsonIgnore]
        public Plane? InputUpdate
        {
            get 
            { 
                // An explicitly set plane wins over the pose array.
                if (_inputUpdate.HasValue)
                {
                    return _inputUpdate;
                }
                
                // Convert from array if plane not set
                if (_inputUpdatePose != null)
                {
                    // When only the wire pose was set, the plane is rebuilt on every read and not
                    // cached.
                    return Unit.PoseToPlane(_inputUpdatePose);
                }
                
                return null;
            }
            set 
            { 
                // Both backing fields are updated together so the serialized pose always matches
                // the plane that was set.
                _inputUpdate = value;
                if (value.HasValue)
                {
                    _inputUpdatePose = Unit.PlaneToPose(value.Value);
                }
                else
                {
                    _inputUpdatePose = null;
                }
            }
        }
        
        /// <summary>
        /// Array input update in JSON format.
        /// </summary>
        [JsonProperty("input_update")]
        public double[]? InputUpdatePose 
        { 
            get => _inputUpdatePose;
            set 
            { 
                _inputUpdatePose = value;
                // Clearing the plane makes a freshly deserialized or assigned pose the only
                // source, so the getter cannot return a stale plane.
                _inputUpdate = null; // Clear cached plane
            }
        }
        
        private Plane? _inputUpdate;
        private double[]? _inputUpdatePose;

        /// <summary>
        /// Nickname of the plane
        /// </summary>
        [JsonProperty("plane_nickname")]
        public string? PlaneNickname { get; set; }
        
        /// <summary>
        /// Robot motion to be taken as a dict indexed by robot key where the key is int and the value is a CuroboCall.
        /// </summary>
        [JsonProperty("robot_motion")]
        public Dictionary<int, CuroboCall>? RobotMotion { get; set; } = null;
        
        /// <summary>
        /// Gripper state.
        /// </summary>
        [JsonProperty("gripper_state")]
        public GripperAction? GripperAction { get; set; } = null;


        /// <summary>
        /// Current robot axis values for a given robot key.
        /// </summary>
        [JsonProperty("robot_current_axes")]
        public Dictionary<int, List<double>>? RobotCurrentAxes { get; set; } = null;

        /// <summary>
        /// Optional CRDT/revision provenance.
        /// </summary>
        [JsonProperty("telemetry")]
        public TelemetryMetadata? Telemetry { get; set; }

        /// <summary>
        /// Observable events emitted by the sending client or server.
        /// </summary>
        [JsonProperty("telemetry_events")]
        public IEnumerable<TelemetryEvent>? TelemetryEvents { get; set; }
        
        /// <summary>
        /// Type of the message. Defaults to None.
        /// </summary>
        [JsonProperty("type")]
        public MessageType Type { get; set; } = MessageType.None;
        
        /// <summary>
        /// Dates parse as DateTimeOffset so telemetry timestamps keep their offset instead of being
        /// converted to local DateTime.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateParseHandling = Newtonsoft.Json.DateParseHandling.DateTimeOffset
        };

        public static Message? FromJson(string json)
        {
            // Null or empty input yields null; callers must check before use.
            if (string.IsNullOrEmpty(json)) return null;
            return JsonConvert.DeserializeObject<Message>(json, JsonSettings);
        }

        public string ToJson(bool indented = true)
        {
            return JsonConvert.SerializeObject(this, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        }
    }
}
