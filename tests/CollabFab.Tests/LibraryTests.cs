/*
 * Checks the library's parts on their own. It converts planes to seven-value poses and back, and
 * round-trips Message, CuroboCall and GripperAction through JSON with their snake_case wire names.
 * It also covers TelemetryClientContext's identity and per-object revision counters, and
 * RhinoMouse forwarding host mouse events. Each test builds its own values. The telemetry test is
 * the one exception: it sets process environment variables and clears them right after the context
 * is built, so later tests never see them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Rhino.Geometry;
using Rhino.Hosting;
using Rhino.UI;
using Xunit;

namespace CollabFab.Tests
{
    /// <summary>
    /// Job 12: the library's wire messages, the plane/pose bridge, telemetry and the mouse hook.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// The origin is off the world origin and neither direction is a world axis or of unit
        /// length, so conversions must carry a real rotation. The two directions are not
        /// perpendicular either, which leaves the Plane constructor to derive the final frame.
        /// </summary>
        private static Plane TurnedMovedPlane() => new Plane(new Point3d(650, -450, 900), new Vector3d(1, 1, 0), new Vector3d(0, 0.5, 1));

        /// <summary>
        /// Only the origin and the X and Y axes are compared, each within 1e-9; the Z axis follows
        /// from those two, so a separate check would add nothing.
        /// </summary>
        private static void AssertSamePlane(Plane expected, Plane actual)
        {
            Assert.True(expected.Origin.DistanceTo(actual.Origin) < 1e-9);
            Assert.True((expected.XAxis - actual.XAxis).Length < 1e-9);
            Assert.True((expected.YAxis - actual.YAxis).Length < 1e-9);
        }

        [Fact]
        public void PlaneAndPose_BridgeBothWays()
        {
            var plane = TurnedMovedPlane();
            // With scale 0.001 the origin (650, -450, 900) becomes (0.65, -0.45, 0.9), the first
            // three pose values; the last four hold the rotation.
            var pose = Unit.PlaneToPose(plane, 0.001);
            // Rounding to 12 places absorbs floating error from the scaling, so the three values
            // can be compared exactly.
            Assert.Equal(new[] { 0.65, -0.45, 0.9 }, pose.Take(3).Select(v => Math.Round(v, 12)));
            // The rotation part must be a unit quaternion: its four squared components sum to 1.
            Assert.Equal(1.0, Math.Sqrt(pose.Skip(3).Sum(q => q * q)), 9);
            // Both conversions are called without a scale, so their defaults must match for the
            // plane to return at its original coordinates.
            AssertSamePlane(plane, Unit.PoseToPlane(Unit.PlaneToPose(plane))!.Value);
            // The world plane gives a zero position and the identity rotation. This places the
            // rotation's scalar component first, at index 3.
            Assert.Equal(new double[] { 0, 0, 0, 1, 0, 0, 0 }, Unit.PlaneToPose(Plane.WorldXY));
            // A null pose yields null rather than throwing.
            Assert.Null(Unit.PoseToPlane(null));
            // A six-value array, one short of a pose, is rejected the same way as null.
            Assert.Null(Unit.PoseToPlane(new double[6]));
        }

        [Fact]
        public void Message_JsonRoundTrip()
        {
            // Every field is set, so any field that the JSON drops or renames shows up as a
            // mismatch below.
            var unit = new Unit
            {
                Guid = Guid.NewGuid(), Designer = "ada", Dimensions = new[] { 44.0, 122, 140 }, Pose = Unit.PlaneToPose(TurnedMovedPlane()),
                Plane = TurnedMovedPlane(), Color = System.Drawing.Color.FromArgb(10, 20, 30), InstanceType = InstanceType.Executed,
                Status = Status.Confirmed, Reachability = Reachability.PartialReach, Removed = true, RemovalDate = DateTimeOffset.Parse("2026-01-02T03:04:05+02:00")
            };
            // RobotMotion and RobotCurrentAxes are keyed by int, which JSON must write as property
            // names and parse back into ints.
            var message = new Message
            {
                Type = MessageType.remove, Units = new[] { unit }, InputUpdate = TurnedMovedPlane(),
                RobotMotion = new Dictionary<int, CuroboCall> { [1] = CuroboCall.ComputeResponse(new List<double[]> { new[] { 0.5 } }, Reachability.Reachable) },
                RobotCurrentAxes = new Dictionary<int, List<double>> { [0] = new() { 0, -1.57 } },
                GripperAction = new GripperAction(0.02, 1) { FingerDistance = 0.02, RobotKey = 1 }
            };
            // Enums must be written by name: the message type as lowercase "remove" and
            // InstanceType under the snake_case key instance_type.
            var json = message.ToJson(false);
            Assert.Contains("\"type\":\"remove\"", json);
            Assert.Contains("\"instance_type\":\"Executed\"", json);
            // A unit's Plane is never written, only its Pose, so the unit's plane comes back null.
            Assert.DoesNotContain("\"plane\"", json);

            var back = Message.FromJson(json)!;
            Assert.Equal(MessageType.remove, back.Type);
            var backUnit = back.Units!.Single();
            Assert.Equal(unit.Guid, backUnit.Guid);
            Assert.Equal(unit.Dimensions, backUnit.Dimensions);
            Assert.Equal(unit.Pose, backUnit.Pose);
            Assert.Null(backUnit.Plane);
            // Colors are compared by ARGB value, because System.Drawing.Color equality also
            // compares how the color was named.
            Assert.Equal(unit.Color.ToArgb(), backUnit.Color.ToArgb());
            // One tuple checks the three enums, the removed flag and the removal time together.
            Assert.Equal((unit.InstanceType, unit.Status, unit.Reachability, unit.Removed, unit.RemovalDate), (backUnit.InstanceType, backUnit.Status, backUnit.Reachability, backUnit.Removed, backUnit.RemovalDate));
            // Unlike a unit's Plane, the message-level InputUpdate is carried through as a plane.
            AssertSamePlane(TurnedMovedPlane(), back.InputUpdate!.Value);
            Assert.Equal(Reachability.Reachable, back.RobotMotion![1].Reachability);
            Assert.Equal(new List<double> { 0, -1.57 }, back.RobotCurrentAxes![0]);
            Assert.Equal(1, back.GripperAction!.RobotKey);
            // A fresh Message defaults its type to None.
            Assert.Equal(MessageType.None, new Message().Type);
            // An empty string parses to null rather than throwing.
            Assert.Null(Message.FromJson(""));
        }

        [Fact]
        public void CuroboCall_JsonBothWays()
        {
            // The request holds a single seven-value target, a scale of 0.001 and 1.0 as the last
            // argument.
            var request = CuroboCall.ComputeRequest(new[] { new[] { 1.0, 2, 3, 1, 0, 0, 0 } }, new[] { 0.0, -1.57 }, null, new[] { 44.0 }, true, 0.001, 1.0);
            var json = JObject.Parse(request.ToJson(false));
            // The request names itself "CuroboCall" on the wire, and its reachability defaults to
            // "Unset".
            Assert.Equal("CuroboCall", (string?)json["message_type"]);
            Assert.Equal("Unset", (string?)json["reachability"]);
            // robot_motion is written as an explicit null, while correlation_id is left out of the
            // JSON entirely.
            Assert.Equal(JTokenType.Null, json["robot_motion"]!.Type);
            Assert.Null(json["correlation_id"]);

            // The default ToJson overload must also parse back, keeping the target and the scale.
            var back = CuroboCall.FromJson(request.ToJson())!;
            Assert.Equal(new[] { 1.0, 2, 3, 1, 0, 0, 0 }, back.Targets!.Single());
            Assert.Equal(0.001, back.CuroboScale);

            // A two-point trajectory marked Unreachable must come back as a CuroboResponse.
            var response = CuroboCall.FromJson(CuroboCall.ComputeResponse(new List<double[]> { new[] { 0.1, 0.2 }, new[] { 0.3, 0.2 } }, Reachability.Unreachable).ToJson())!;
            Assert.Equal((MessageType.CuroboResponse, Reachability.Unreachable), (response.MessageType, response.Reachability));
            // Start is taken from the first trajectory point.
            Assert.Equal(new[] { 0.1, 0.2 }, response.Start);
            // With no points there is no first point, so Start is null.
            Assert.Null(CuroboCall.ComputeResponse(new List<double[]>(), Reachability.Unreachable).Start);
            Assert.Null(CuroboCall.FromJson(""));
        }

        [Fact]
        public void GripperAction_JsonUsesWireNames()
        {
            // The constructor arguments and the initializer set the same values; the JSON must use
            // the wire names finger_distance and robot_key.
            var json = JObject.Parse(new GripperAction(0.04, 1) { FingerDistance = 0.04, RobotKey = 1 }.ToJson());
            Assert.Equal(0.04, (double)json["finger_distance"]!);
            Assert.Equal(1, (int)json["robot_key"]!);
            // approach is still written, as 0.
            Assert.Equal(0.0, (double)json["approach"]!);
        }

        [Fact]
        public void TelemetryClientContext_SessionRevisionsAndEvents()
        {
            var session = Guid.NewGuid();
            // The context reads these variables when it is constructed, so they are set just
            // beforehand and cleared right after.
            Environment.SetEnvironmentVariable("COLLABFAB_SESSION_ID", session.ToString());
            Environment.SetEnvironmentVariable("COLLABFAB_PARTICIPANT_ID", "p1");
            var context = new TelemetryClientContext("rhino");
            Environment.SetEnvironmentVariable("COLLABFAB_SESSION_ID", null);
            Environment.SetEnvironmentVariable("COLLABFAB_PARTICIPANT_ID", null);
            Assert.Equal((session, "p1"), (context.SessionId, context.ParticipantId));

            // A session id that does not parse as a Guid is refused, and neither the session nor
            // the participant changes.
            Assert.False(context.Configure("not-a-guid", "p2"));
            Assert.Equal((session, "p1"), (context.SessionId, context.ParticipantId));
            var other = Guid.NewGuid();
            // A valid session is accepted, while a blank participant leaves "p1" in place.
            Assert.True(context.Configure(other.ToString(), " "));
            Assert.Equal((other, "p1"), (context.SessionId, context.ParticipantId));

            var a = Guid.NewGuid();
            // Revisions are counted per object. An unseen Guid reads 0, and NextRevision
            // increments the count and returns the new value. A different Guid starts its own
            // count at 1 without touching a's.
            Assert.Equal(0, context.CurrentRevision(a));
            Assert.Equal(1, context.NextRevision(a));
            Assert.Equal(2, context.NextRevision(a));
            Assert.Equal(1, context.NextRevision(Guid.NewGuid()));
            Assert.Equal(2, context.CurrentRevision(a));

            // The metadata takes the participant, the context's client id and the source given to
            // the constructor.
            var metadata = context.CreateMetadata(null, objectId: a, revision: 2, interaction: "move");
            Assert.Equal(("p1", context.ClientId, "rhino"), (metadata.ParticipantId, metadata.ClientId, metadata.Source));
            var evt = context.CreateEvent("moved", metadata, robotId: "0", success: true);
            // The event carries the session set by Configure, plus the object and revision from
            // the metadata.
            Assert.Equal((other, a, 2L, "moved", "0"), (evt.SessionId, evt.ObjectId!.Value, evt.Revision!.Value, evt.EventType, evt.RobotId));
        }

        [Fact]
        public void RhinoMouse_ForwardsOnlyWhileEnabled()
        {
            var seen = new List<string>();
            var mouse = new RhinoMouse
            {
                OnMousePointerDown = _ => seen.Add("down"),
                OnMousePointerUp = _ => seen.Add("up"),
                OnMousePointerDoubleClick = _ => seen.Add("double")
            };
            // This event is raised before Enabled is set, so it must not reach any handler.
            HostServices.RaiseMouseDown(new MouseCallbackEventArgs());
            mouse.Enabled = true;
            HostServices.RaiseMouseDown(new MouseCallbackEventArgs());
            HostServices.RaiseMouseUp(new MouseCallbackEventArgs());
            HostServices.RaiseMouseDoubleClick(new MouseCallbackEventArgs());
            mouse.Enabled = false;
            // This event is raised after disabling and is dropped as well. Only the three events
            // raised while enabled are recorded, in the order they were raised.
            HostServices.RaiseMouseUp(new MouseCallbackEventArgs());
            Assert.Equal(new[] { "down", "up", "double" }, seen);
        }
    }
}
