/*
 * Serializable record of one telemetry occurrence, with snake_case wire names from the Newtonsoft
 * attributes. A new instance gets a random event ID and a UTC timestamp by default. The other
 * fields hold identity and correlation copied from metadata, plus outcome details and free-form
 * JSON data.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CollabFab
{
    public sealed class TelemetryEvent
    {
        [JsonProperty("event_id")]
        public Guid EventId { get; set; } = Guid.NewGuid();

        [JsonProperty("session_id")]
        public Guid SessionId { get; set; }

        [JsonProperty("participant_id")]
        public string? ParticipantId { get; set; }

        [JsonProperty("client_id")]
        public Guid? ClientId { get; set; }

        /// <summary>
        /// Taken when the object is constructed, not when it is sent; deserializing overwrites it
        /// with the wire value.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;

        [JsonProperty("source")]
        public string Source { get; set; } = string.Empty;

        [JsonProperty("event_type")]
        public string EventType { get; set; } = string.Empty;

        [JsonProperty("correlation_id")]
        public Guid? CorrelationId { get; set; }

        [JsonProperty("object_id")]
        public Guid? ObjectId { get; set; }

        [JsonProperty("revision")]
        public long? Revision { get; set; }

        [JsonProperty("robot_id")]
        public string? RobotId { get; set; }

        [JsonProperty("duration_ms")]
        public double? DurationMs { get; set; }

        [JsonProperty("success")]
        public bool? Success { get; set; }

        [JsonProperty("error_code")]
        public string? ErrorCode { get; set; }

        [JsonProperty("error_message")]
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Any JSON value (object, array or primitive), carried as is for event-specific details.
        /// </summary>
        [JsonProperty("data")]
        public JToken? Data { get; set; }
    }
}
