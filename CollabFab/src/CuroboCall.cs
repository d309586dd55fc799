using System;

using Newtonsoft.Json;
using System.Collections.Generic;

namespace CollabFab
{
    /// <summary>
    /// Native CollabFab representation of curobo RPC payload.
    /// </summary>
    public class CuroboCall
    {
        /// <summary>
        /// Message type for multiplex.
        /// </summary>
        [JsonProperty("message_type")]
        public MessageType MessageType { get; set; }

        /// <summary>
        /// Target configurations for curobo COMPUTE. List of robot axis configurations to reach.
        /// </summary>
        [JsonProperty("targets")]
        public IEnumerable<IEnumerable<double>>? Targets { get; set; }

        /// <summary>
        /// Start robot axis configuration for curobo.
        /// </summary>
        [JsonProperty("start")]
        public IEnumerable<double>? Start { get; set; }

        /// <summary>
        /// Unit pose relative to robot base.
        /// </summary>
        [JsonProperty("unit_pose")]
        public IEnumerable<double>? UnitPose { get; set; }

        /// <summary>
        /// Box dimensions for reachability envelope.
        /// </summary>
        [JsonProperty("dimensions")]
        public IEnumerable<double>? Dimensions { get; set; }

        /// <summary>
        /// Whether to visualize the motion computation.
        /// </summary>
        [JsonProperty("visualize")]
        public bool? Visualize { get; set; }

        /// <summary>
        /// Reachability envelope direction.
        /// </summary>
        [JsonProperty("reachability")]
        public Reachability Reachability { get; set; }
        
        /// <summary>
        /// Computed robot motion (list of axis configurations).
        /// </summary>
        [JsonProperty("robot_motion")]
        public List<double[]>? RobotMotion { get; set; }

        /// <summary>
        /// Velocity profile for curobo motion computation.
        /// </summary>
        [JsonProperty("velocity")]
        public List<double[]>? Velocity { get; set; }

        /// <summary>
        /// Acceleration profile for curobo motion computation.
        /// </summary>
        [JsonProperty("acceleration")]
        public List<double[]>? Acceleration { get; set; }

        /// <summary>
        /// Jerk profile for curobo motion computation.
        /// </summary>
        [JsonProperty("jerk")]
        public List<double[]>? Jerk { get; set; }

        /// <summary>
        /// Scale factor from grasshopper to CuRobo world coordinates.
        /// </summary>
        [JsonProperty("curobo_scale")]
        public double? CuroboScale { get; set; }

        /// <summary>
        /// Scale factor from CuRobo to visualization.
        /// </summary>
        [JsonProperty("visual_scale")]
        public double? VisualScale { get; set; }

        /// <summary>
        /// Correlation ID for request/response matching.
        /// </summary>
        [JsonProperty("correlation_id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? CorrelationId { get; set; }

        /// <summary>
        /// Object identifier used by telemetry and CRDT tracking.
        /// </summary>
        [JsonProperty("object_id", NullValueHandling = NullValueHandling.Ignore)]
        public Guid? ObjectId { get; set; }

        /// <summary>
        /// Logical object revision accepted by this side of the pipeline.
        /// </summary>
        [JsonProperty("revision", NullValueHandling = NullValueHandling.Ignore)]
        public long? Revision { get; set; }

        /// <summary>
        /// Robot identifier associated with target/start coordinates.
        /// </summary>
        [JsonProperty("robot_id", NullValueHandling = NullValueHandling.Ignore)]
        public string? RobotId { get; set; }

        /// <summary>
        /// Solver execution time in milliseconds when supplied by CuRobo.
        /// </summary>
        [JsonProperty("duration_ms", NullValueHandling = NullValueHandling.Ignore)]
        public double? DurationMs { get; set; }

        /// <summary>
        /// Solver success status when supplied by CuRobo.
        /// </summary>
        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Success { get; set; }

        /// <summary>
        /// Stable error classification when CuRobo rejects a request.
        /// </summary>
        [JsonProperty("error_code", NullValueHandling = NullValueHandling.Ignore)]
        public string? ErrorCode { get; set; }

        /// <summary>
        /// Human-readable CuRobo request/solver error.
        /// </summary>
        [JsonProperty("error_message", NullValueHandling = NullValueHandling.Ignore)]
        public string? ErrorMessage { get; set; }
        
        /// <summary>
        /// Creates a CuroboCall from JSON string.
        /// </summary>
        public static CuroboCall? FromJson(string json)
        {
            // A null or empty payload yields null instead of letting the deserializer throw, so
            // callers must handle a null result for both missing and empty input.
            if (string.IsNullOrEmpty(json)) return null;
            // Deserialization goes through Newtonsoft, so the JsonProperty names decide the wire
            // keys; members without NullValueHandling.Ignore are written as explicit nulls when
            // unset.
            return JsonConvert.DeserializeObject<CuroboCall>(json);
        }
        
        /// <summary>
        /// Converts this CuroboCall to JSON string.
        /// </summary>
        public string ToJson(bool indented = true)
        {
            // Indented output is the default; pass false for a single-line payload when message
            // size or framing matters.
            return JsonConvert.SerializeObject(this, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Creates a COMPUTE request CuroboCall.
        /// </summary>
        public static CuroboCall ComputeRequest(
            IEnumerable<IEnumerable<double>>? targets,
            IEnumerable<double>? start,
            IEnumerable<double>? unitPose,
            IEnumerable<double>? dimensions,
            bool visualize,
            double curoboScale,
            double visualScale
        )
        {
            // A request always carries Reachability.Unset and no robot motion, so a receiver can
            // tell it from a response by MessageType alone.
            return new CuroboCall
            {
                MessageType = MessageType.CuroboCall,
                Targets = targets,
                Start = start,
                UnitPose = unitPose,
                Dimensions = dimensions,
                Visualize = visualize,
                CuroboScale = curoboScale,
                VisualScale = visualScale,
                Reachability = Reachability.Unset,
                RobotMotion = null
            };
        }

        /// <summary>
        /// Creates a RESPONSE CuroboCall.
        /// </summary>
        public static CuroboCall ComputeResponse(List<double[]> robotMotion, Reachability reachability)
        {
            // Start is taken from the first configuration of the computed motion; an empty motion
            // leaves Start null rather than throwing. Dimensions, scales and the velocity,
            // acceleration and jerk profiles stay unset here.
            return new CuroboCall
            {
                MessageType = MessageType.CuroboResponse,
                Targets = null,
                Start = robotMotion.Count > 0 ? robotMotion[0] : null,
                UnitPose = null,
                Visualize = null,
                Reachability = reachability,
                RobotMotion = robotMotion
            };
        }
    }
}
