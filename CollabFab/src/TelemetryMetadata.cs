/*
 * Carries session, participant, client and source identity plus optional correlation, object,
 * revision and interaction fields. Without NullValueHandling attributes, unset nullable fields are
 * written as explicit JSON nulls under default serializer settings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CollabFab
{
    /// <summary>
    /// Wire metadata for telemetry correlation and logical-object revision ordering.
    /// </summary>
    public sealed class TelemetryMetadata
    {
        [JsonProperty("session_id")]
        public Guid SessionId { get; set; }

        [JsonProperty("participant_id")]
        public string? ParticipantId { get; set; }

        [JsonProperty("client_id")]
        public Guid ClientId { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; } = string.Empty;

        [JsonProperty("correlation_id")]
        public Guid? CorrelationId { get; set; }

        [JsonProperty("object_id")]
        public Guid? ObjectId { get; set; }

        [JsonProperty("revision")]
        public long? Revision { get; set; }

        [JsonProperty("interaction")]
        public string? Interaction { get; set; }

        /// <summary>
        /// Revision per object ID; Newtonsoft writes the GUID keys as JSON property-name strings.
        /// </summary>
        [JsonProperty("object_revisions")]
        public Dictionary<Guid, long>? ObjectRevisions { get; set; }
    }
}
