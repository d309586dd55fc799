/*
 * Holds one client's identity within a session and stamps it onto telemetry metadata and event
 * records. Session and participant come from environment variables and can be replaced through
 * Configure. A thread-safe per-object counter hands out revisions. Events copy identity,
 * correlation, object and revision from a metadata record, so callers build metadata first.
 */
using System;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;

namespace CollabFab
{
    /// <summary>
    /// Provider-neutral client/session context that creates telemetry metadata and event records.
    /// </summary>
    public sealed class TelemetryClientContext
    {
        private readonly ConcurrentDictionary<Guid, long> _revisions = new();

        public Guid ClientId { get; } = Guid.NewGuid();
        public Guid SessionId { get; private set; }
        public string Source { get; }
        public string? ParticipantId { get; private set; }

        public TelemetryClientContext(string source)
        {
            Source = source;
            // A missing or non-GUID COLLABFAB_SESSION_ID falls back to a fresh random session, so
            // two contexts without the variable land in different sessions.
            SessionId = Guid.TryParse(Environment.GetEnvironmentVariable("COLLABFAB_SESSION_ID"), out var envSession)
                ? envSession
                : Guid.NewGuid();
            ParticipantId = Environment.GetEnvironmentVariable("COLLABFAB_PARTICIPANT_ID");
        }

        /// <summary>
        /// An unparsable session ID changes nothing and returns false; a blank participantId keeps
        /// the current participant rather than clearing it.
        /// </summary>
        public bool Configure(string sessionId, string? participantId = null)
        {
            if (!Guid.TryParse(sessionId, out var parsed))
            {
                return false;
            }

            SessionId = parsed;
            ParticipantId = string.IsNullOrWhiteSpace(participantId) ? ParticipantId : participantId;
            return true;
        }

        public long NextRevision(Guid objectId)
        {
            // The first call for an object stores and returns 1, later calls 2, 3 and so on;
            // AddOrUpdate keeps each call's increment even under concurrent use.
            return _revisions.AddOrUpdate(objectId, 1, (_, revision) => revision + 1);
        }

        public long CurrentRevision(Guid objectId)
        {
            // Returns 0 for an object never passed to NextRevision, one below the first revision
            // it hands out.
            return _revisions.TryGetValue(objectId, out var revision) ? revision : 0;
        }

        public TelemetryMetadata CreateMetadata(
            string? participantId,
            Guid? correlationId = null,
            Guid? objectId = null,
            long? revision = null,
            string? interaction = null)
        {
            // A null participantId falls back to the context's own; ObjectRevisions stays unset.
            return new TelemetryMetadata
            {
                SessionId = SessionId,
                ParticipantId = participantId ?? ParticipantId,
                ClientId = ClientId,
                Source = Source,
                CorrelationId = correlationId,
                ObjectId = objectId,
                Revision = revision,
                Interaction = interaction
            };
        }

        public TelemetryEvent CreateEvent(
            string eventType,
            TelemetryMetadata metadata,
            string? robotId = null,
            double? durationMs = null,
            bool? success = null,
            string? errorCode = null,
            string? errorMessage = null,
            JToken? data = null)
        {
            return new TelemetryEvent
            {
                SessionId = metadata.SessionId,
                ParticipantId = metadata.ParticipantId,
                ClientId = metadata.ClientId,
                Source = metadata.Source,
                EventType = eventType,
                CorrelationId = metadata.CorrelationId,
                ObjectId = metadata.ObjectId,
                Revision = metadata.Revision,
                RobotId = robotId,
                DurationMs = durationMs,
                Success = success,
                ErrorCode = errorCode,
                ErrorMessage = errorMessage,
                Data = data
            };
        }
    }
}
