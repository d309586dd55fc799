/*
 * Drives the plug-in end to end through Harness. Each test loads the plug-in, opens its panel and
 * connects to a SyncServer on a local port. It then checks panel rows and buttons, document layers
 * and objects, and the messages or units the server holds. Panel clicks and setting changes take
 * effect at once, but anything that travels over the WebSocket arrives later and is awaited with
 * Harness.WaitFor. Harness is built with keepSettings only where reloading a saved settings file
 * is the point of the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using CollabFabRH;
using CollabFabServer;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Hosting;
using Xunit;

namespace CollabFab.Tests
{
    /// <summary>
    /// Jobs 1 to 11: the plug-in loaded and its panel opened through the host's stand-in, against the
    /// server stand-in.
    /// </summary>
    public class PlugInJobTests
    {
        [Fact]
        public void Load_RegistersThePanelThatTheHostOpens()
        {
            // Loading alone must register the panel and show it Disconnected, with Connect enabled
            // and Submit disabled.
            using var h = new Harness();
            Assert.Contains(CollabFabPanel.PanelId, HostServices.RegisteredPanels);
            Assert.Equal("Disconnected", h.Row("Status"));
            Assert.Equal("[Connect] enabled", h.Button("Connect"));
            Assert.Equal("[Submit] disabled", h.Button("Submit"));
        }

        [Fact]
        public void Settings_ReachTheSnapshotsAndAreKeptAcrossRuns()
        {
            using (var h = new Harness())
            {
                // The spaces around the designer name are trimmed by the time it reaches the
                // snapshot.
                h.Set("Designer", " ada ");
                h.Set("Designer Color", "10,20,30");
                h.Set("Dimensions", "10", "20", "30");
                h.Set("Origin", "1", "2", "3");
                // Robot "Lab", "A" becomes selected robot key 0 and a planner URL ending in robot1
                // on the harness port.
                h.Set("Robot", "Lab", "A");
                h.Set("Visualize / Broadcast", "true", "false");
                h.Set("Selected Offset", "-100");
                h.Set("Other Offset", "-50");
                h.Set("Start", "0.5");
                h.Set("Curobo Scale", "0.002");
                h.Set("Visual Scale", "2");
                h.Set("Show Removed", "true");
                // The snapshots expose the parsed values the panel works with, not the text shown
                // in its rows.
                var preview = h.Panel.GetPreviewIdentitySnapshot();
                Assert.Equal(("ada", System.Drawing.Color.FromArgb(10, 20, 30).ToArgb(), new Point3d(1, 2, 3)), (preview.DesignerName, preview.DesignerColor.ToArgb(), preview.Plane.Origin));
                Assert.Equal(new[] { 10.0, 20, 30 }, preview.Dimensions);
                var planner = h.Panel.GetCuroboSettingsSnapshot();
                Assert.Equal((true, false, 0, -100.0, -50.0, 0.002, 2.0), (planner.Visualize, planner.BroadcastRobotSim, planner.SelectedRobotKey, planner.SelectedRobotOffset, planner.OtherRobotOffset, planner.CuroboScale, planner.VisualScale));
                Assert.Equal(new[] { 0.5 }, planner.Start);
                Assert.Equal($"http://127.0.0.1:{h.Port}/robot1", planner.CuroboUrl);
            }
            // Two settings the panel never edits are given values in the saved file; the second
            // run must load them and save them back unchanged.
            File.WriteAllText(Harness.SettingsFile, File.ReadAllText(Harness.SettingsFile).Replace("\"sessionId\": null", "\"sessionId\": \"s-1\"").Replace("\"otherUseSimulatedStart\": null", "\"otherUseSimulatedStart\": true"));
            using (var h = new Harness(keepSettings: true))
            {
                // Rows render colors comma-joined, vectors space-joined and booleans as True or
                // False.
                Assert.Equal(("ada", "10,20,30", "10 20 30", "1 2 3", "Lab A", "True False", "True"),
                    (h.Row("Designer"), h.Row("Designer Color"), h.Row("Dimensions"), h.Row("Origin"), h.Row("Robot"), h.Row("Visualize / Broadcast"), h.Row("Show Removed")));
                Assert.Equal(0, h.Panel.GetCuroboSettingsSnapshot().SelectedRobotKey);
                Assert.Equal(-100, h.Panel.SelectedRobotOffset);
            }
            var saved = File.ReadAllText(Harness.SettingsFile);
            Assert.Contains("\"sessionId\": \"s-1\"", saved);
            Assert.Contains("\"otherUseSimulatedStart\": true", saved);

            // An unreadable settings file makes the panel fall back to its default values instead
            // of failing to load.
            File.WriteAllText(Harness.SettingsFile, "{ not json");
            using (var h = new Harness(keepSettings: true))
            {
                Assert.Equal(("designer", "Lab B", "-273"), (h.Row("Designer"), h.Row("Robot"), h.Row("Selected Offset")));
            }
        }

        [Fact]
        public void Connect_DrawsIdentityFetchesUnitsAndDisconnectClears()
        {
            using var h = new Harness();
            // This unit is placed on the server before connecting, so the initial fetch must draw
            // it.
            var kept = new CollabFab.Unit { Guid = Guid.NewGuid(), Dimensions = new[] { 1.0, 2, 3 }, Pose = CollabFab.Unit.PlaneToPose(Plane.WorldXY) };
            h.Server.Units[kept.Guid] = kept;
            // A user layer and block instance exist beforehand; both connect and disconnect must
            // leave them untouched.
            h.Doc.Layers.Add("user", System.Drawing.Color.Black);
            var block = h.Doc.InstanceDefinitions.Add("user block", string.Empty, Point3d.Origin, new Box(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1), new Interval(0, 1)).ToBrep(), new Rhino.DocObjects.ObjectAttributes());
            var userBlock = h.Doc.Objects.AddInstanceObject(block, Transform.Identity, new Rhino.DocObjects.ObjectAttributes { LayerIndex = 0 });
            h.Connect();
            Assert.Equal(("Connected", "[Disconnect] enabled", "[Submit] enabled", "[Delete] enabled", "[Restore] enabled"),
                (h.Row("Status"), h.Button("Disconnect"), h.Button("Submit"), h.Button("Delete"), h.Button("Restore")));
            // The plug-in appends its three layers after the existing user layer, in this order.
            Assert.Equal(new[] { "user", "boxes", "previews", "removed" }, h.Doc.Layers.Select(l => l.Name));
            Assert.Equal(System.Drawing.Color.Turquoise.ToArgb(), h.Preview.Attributes.ObjectColor.ToArgb());
            // The preview is drawn turquoise at the default origin (650, -450, 900).
            Harness.AssertAt(new Point3d(650, -450, 900), Harness.Origin(h.Preview));
            // Server units are fetched asynchronously, so the test waits until the kept unit
            // appears on the boxes layer.
            Harness.WaitFor(() => h.On("boxes").Any(o => o.Id == kept.Guid));

            h.Click("Disconnect");
            Assert.Equal(("Disconnected", "[Connect] enabled", "[Submit] disabled"), (h.Row("Status"), h.Button("Connect"), h.Button("Submit")));
            // Disconnect removes every object the plug-in drew, leaving only the user's block
            // instance.
            Assert.Equal(new[] { userBlock }, h.Doc.Objects.Select(o => o.Id));
        }

        [Fact]
        public void Connect_RefusesAnEmptyUrl()
        {
            using var h = new Harness();
            // Set with no values empties the URL field.
            h.Set("WebSocket URL");
            h.Click("Connect");
            // Connect then does nothing: Submit stays disabled and no layers are created.
            Assert.Equal(("[Connect] enabled", "[Submit] disabled"), (h.Button("Connect"), h.Button("Submit")));
            Assert.Empty(h.Doc.Layers);
        }

        [Fact]
        public void UnexpectedClose_ReconnectsWithoutFetchingAgain()
        {
            using var h = new Harness();
            h.Connect();
            // Disposing the server closes the socket without anyone clicking Disconnect, and the
            // panel must still notice.
            h.Server.Dispose();
            Harness.WaitFor(() => h.Row("Status") == "Disconnected");
            // A fresh server on the same port holds a unit the client has not seen.
            h.Server = new SyncServer(h.Port);
            var unseen = new CollabFab.Unit { Guid = Guid.NewGuid(), Dimensions = new[] { 1.0, 2, 3 }, Pose = CollabFab.Unit.PlaneToPose(Plane.WorldXY) };
            h.Server.Units[unseen.Guid] = unseen;
            // The client reconnects by itself, so this wait allows more time for its retry.
            Harness.WaitFor(() => h.Row("Status") == "Connected", 15);
            // The pause gives any fetch a reconnect might start time to land before asserting
            // there was none. A single preview also shows it was not drawn twice.
            Thread.Sleep(300);
            Assert.Null(h.Doc.Objects.FindId(unseen.Guid));
            Assert.Single(h.On("previews"));
        }

        [Fact]
        public void ServerMessages_AreDrawnAndKept()
        {
            using var h = new Harness();
            h.Connect();
            // The submitted unit appears at (600, -400, 900) in orange, on a boxes layer that is
            // not locked.
            var unit = h.Submit();
            var box = h.Doc.Objects.FindId(unit.Guid);
            Harness.AssertAt(new Point3d(600, -400, 900), Harness.Origin(box));
            Assert.Equal(System.Drawing.Color.Orange.ToArgb(), box.Attributes.ObjectColor.ToArgb());
            Assert.Contains(box, h.On("boxes"));
            Assert.False(h.Doc.Layers.FindName("boxes").IsLocked);

            unit.Pose = CollabFab.Unit.PlaneToPose(new Plane(new Point3d(0, 0, 100), Vector3d.ZAxis));
            // A FinalizationModification for a known Guid moves the existing box to the new pose
            // rather than adding another.
            h.Send(new CollabFab.Message { Type = CollabFab.MessageType.FinalizationModification, Units = new[] { unit } });
            Harness.WaitFor(() => Harness.Origin(h.Doc.Objects.FindId(unit.Guid)).DistanceTo(new Point3d(0, 0, 100)) < 1e-6);

            var preview = new CollabFab.Unit { Guid = Guid.NewGuid(), Dimensions = new[] { 1.0, 1, 1 }, Pose = unit.Pose };
            // A PreviewModification replaces the previews layer's contents, which afterwards hold
            // exactly the received preview.
            h.Send(new CollabFab.Message { Type = CollabFab.MessageType.PreviewModification, Units = new[] { preview } });
            Harness.WaitFor(() => h.On("previews").Select(o => o.Id).SequenceEqual(new[] { preview.Guid }));

            // A remove message deletes the box.
            h.Send(new CollabFab.Message { Type = CollabFab.MessageType.remove, Units = new[] { new CollabFab.Unit { Guid = unit.Guid, Removed = true } } });
            Harness.WaitFor(() => h.Doc.Objects.FindId(unit.Guid) is null);
            // The Restore message carries only the Guid, yet the box is redrawn, so the client
            // must have kept the unit's dimensions and pose.
            h.Send(new CollabFab.Message { Type = CollabFab.MessageType.Restore, Units = new[] { new CollabFab.Unit { Guid = unit.Guid } } });
            Harness.WaitFor(() => h.On("boxes").Any(o => o.Id == unit.Guid));

            // Robot state is stored per robot key on the client. The two AxesSet messages, for
            // keys 0 and 1, accumulate rather than replace each other, leaving two entries.
            var client = h.Planner.WebSocketClient;
            h.Send(new CollabFab.Message { Type = CollabFab.MessageType.RobotMotion, RobotMotion = new() { [1] = CollabFab.CuroboCall.ComputeResponse(new() { new[] { 0.1 } }, CollabFab.Reachability.Reachable) } });
            h.Send(new CollabFab.Message { Type = CollabFab.MessageType.AxesSet, RobotCurrentAxes = new() { [0] = new() { 0.2 } } });
            h.Send(new CollabFab.Message { Type = CollabFab.MessageType.AxesSet, RobotCurrentAxes = new() { [1] = new() { 0.3 } } });
            Harness.WaitFor(() => client.RobotCurrentAxes.Count == 2 && client.RobotMotion.Count == 1);
            Assert.Equal(0.2, client.RobotCurrentAxes[0].Single());
            Assert.Equal(0.1, client.RobotMotion[1].RobotMotion!.Single().Single());
        }

        [Fact]
        public void MoveBox_SendsFinalizationModification()
        {
            using var h = new Harness();
            h.Connect();
            var unit = h.Submit();
            // Moving the box 10 along X takes its origin from 600 to 610.
            h.Move(h.Doc.Objects.FindId(unit.Guid), 10, 0, 0);
            // The sent unit keeps its Guid and names the default designer as its Modifier.
            var sent = h.WaitForMessage(CollabFab.MessageType.FinalizationModification).Units!.Single();
            Assert.Equal((unit.Guid, "designer"), (sent.Guid, sent.Modifier));
            Harness.AssertAt(new Point3d(610, -400, 900), CollabFab.Unit.PoseToPlane(sent.Pose)!.Value.Origin);
            // Dimensions are rounded to 9 places to absorb floating error from reading them back
            // off the moved geometry.
            Assert.Equal(new[] { 40.0, 100, 120 }, sent.Dimensions!.Select(d => Math.Round(d, 9)));
            // The server has stored the new pose, so the change was both sent and kept.
            Assert.Equal(610, CollabFab.Unit.PoseToPlane(h.Server.Units[unit.Guid].Pose)!.Value.OriginX, 9);
        }

        [Fact]
        public void MovePreview_SendsPreviewModificationOnlyWithADesignerName()
        {
            using var h = new Harness();
            h.Connect();
            // A designer name that is blank after trimming must block preview messages.
            h.Set("Designer", " ");
            h.Move(h.Preview, 0, 0, 10);
            var unit = h.Submit();
            h.Move(h.Doc.Objects.FindId(unit.Guid), 10, 0, 0);
            // The box's FinalizationModification is sent after the preview move, so waiting for it
            // makes the missing PreviewModification meaningful.
            h.WaitForMessage(CollabFab.MessageType.FinalizationModification);
            Assert.Empty(h.ReceivedOf(CollabFab.MessageType.PreviewModification));

            h.Set("Designer", "ada");
            // The preview was already moved up 10 under the blank name, so this second move puts
            // it at 900 + 10 + 10 = 920.
            h.Move(h.Preview, 0, 0, 10);
            var sent = h.WaitForMessage(CollabFab.MessageType.PreviewModification).Units!.Single();
            Assert.Equal("ada", sent.Designer);
            Harness.AssertAt(new Point3d(650, -450, 920), CollabFab.Unit.PoseToPlane(sent.Pose)!.Value.Origin);
        }

        [Fact]
        public void Planning_AsksBothPlannersAndBroadcastsTheMotion()
        {
            using var h = new Harness();
            h.Connect();
            // Moving the preview 100 along X puts it at (750, -450, 900).
            h.Move(h.Preview, 100, 0, 0);
            Assert.Equal(CollabFab.Reachability.Reachable, h.Planner.Reachability);
            // A Reachable result tints the panel background RGB 32, 178, 170.
            Assert.Equal(new Eto.Drawing.Color(32 / 255f, 178 / 255f, 170 / 255f).ToArgb(), h.Panel.BackgroundColor.ToArgb());
            // The first CSV row holds the start axes; the second row's first joint equals
            // atan2(-0.45, 0.75), from the scaled target's Y and X.
            Assert.Equal("0,-1.57,0,0,0,0", h.Planner.RobotMotionCSV[0]);
            Assert.Equal(Math.Atan2(-0.45, 0.75), double.Parse(h.Planner.RobotMotionCSV[1].Split(',')[0]), 9);
            var simulated = h.WaitForMessage(CollabFab.MessageType.SimulatedCommand);
            // The SimulatedCommand broadcast carries motion for both robot keys, 0 and 1.
            Assert.Equal(new[] { 0, 1 }, simulated.RobotMotion!.Keys.OrderBy(k => k));

            // An offset of -2000 on the selected robot gives PartialReach and leaves no motion
            // rows; moving the other robot away as well gives Unchecked.
            h.Set("Selected Offset", "-2000");
            h.Move(h.Preview, 0, 0, 0);
            Assert.Equal((CollabFab.Reachability.PartialReach, 0), (h.Planner.Reachability, h.Planner.RobotMotionCSV.Count));
            h.Set("Other Offset", "-2000");
            h.Move(h.Preview, 0, 0, 0);
            Assert.Equal(CollabFab.Reachability.Unchecked, h.Planner.Reachability);
            // With the other offset restored but the selected planner's URL pointing at port 1,
            // the result must be PartialReach rather than an error.
            h.Set("Other Offset", "-155");
            h.Set("Curobo URL", "http://127.0.0.1:1/robot1");
            h.Move(h.Preview, 0, 0, 0);
            Assert.Equal(CollabFab.Reachability.PartialReach, h.Planner.Reachability);
        }

        [Fact]
        public void Submit_SendsTheLastReachablePreviewAsAnExecutedUnit()
        {
            using var h = new Harness();
            h.Connect();
            // 900 + 2000 = 2900 puts the preview out of reach, so this Submit must send nothing.
            h.Move(h.Preview, 0, 0, 2000);
            h.Click("Submit");
            // Moving back to z = 1000 makes the second Submit send the only FinalizationCreate,
            // leaving the server with a single unit.
            h.Move(h.Preview, 0, 0, -1900);
            h.Click("Submit");
            var created = h.WaitForMessage(CollabFab.MessageType.FinalizationCreate).Units!.Single();
            Assert.Equal((CollabFab.InstanceType.Executed, CollabFab.Status.Confirmed, "designer"), (created.InstanceType, created.Status, created.Designer));
            Harness.AssertAt(new Point3d(650, -450, 1000), CollabFab.Unit.PoseToPlane(created.Pose)!.Value.Origin);
            // The created unit also carries the designer's view pose.
            Assert.NotNull(created.DesignerViewPose);
            Assert.Single(h.Server.Units);
            Harness.WaitFor(() => h.On("boxes").Any(o => o.Id == created.Guid));
        }

        [Fact]
        public void DeleteAndRestoreSelected_GoThroughTheServer()
        {
            using var h = new Harness();
            h.Connect();
            var unit = h.Submit();
            // Delete acts on the current selection, so the box is selected first.
            h.Doc.Objects.FindId(unit.Guid).Select(true);
            h.Click("Delete");
            Harness.WaitFor(() => h.Doc.Objects.FindId(unit.Guid) is null);
            // The server keeps the unit, marked Removed, and records who removed it.
            Assert.Equal((true, "designer"), (h.Server.Units[unit.Guid].Removed, h.Server.Units[unit.Guid].Remover));

            // Show Removed redraws the removed box so that it can be selected for Restore.
            h.Set("Show Removed", "true");
            h.Doc.Objects.FindId(unit.Guid).Select(true);
            h.Click("Restore");
            Harness.WaitFor(() => h.On("boxes").Any(o => o.Id == unit.Guid));
            Assert.Equal((false, "designer"), (h.Server.Units[unit.Guid].Removed, h.Server.Units[unit.Guid].Restorer));
            // The restored box returns to the boxes layer in orange, not grey.
            Assert.Equal(System.Drawing.Color.Orange.ToArgb(), h.Doc.Objects.FindId(unit.Guid).Attributes.ObjectColor.ToArgb());
        }

        [Fact]
        public void ShowRemoved_DrawsRemovedUnitsGreyOrHidesThem()
        {
            using var h = new Harness();
            h.Connect();
            var unit = h.Submit();
            // A remove message takes the box out of the document even though its Removed flag is
            // not set.
            h.Send(new CollabFab.Message { Type = CollabFab.MessageType.remove, Units = new[] { new CollabFab.Unit { Guid = unit.Guid } } });
            Harness.WaitFor(() => h.Doc.Objects.FindId(unit.Guid) is null);
            var preview = new CollabFab.Unit { Guid = Guid.NewGuid(), Dimensions = new[] { 1.0, 1, 1 }, Pose = unit.Pose };
            h.Send(new CollabFab.Message { Type = CollabFab.MessageType.PreviewModification, Units = new[] { preview } });
            Harness.WaitFor(() => h.On("previews").Any(o => o.Id == preview.Guid));
            // Showing removed units draws them grey on the removed layer and leaves the previews
            // untouched.
            h.Set("Show Removed", "true");
            Assert.Equal(preview.Guid, h.On("previews").Single().Id);
            var removed = Assert.Single(h.On("removed"));
            Assert.Equal((unit.Guid, System.Drawing.Color.Gray.ToArgb()), (removed.Id, removed.Attributes.ObjectColor.ToArgb()));
            // Hiding removed units deletes their objects, not just the layer's visibility.
            h.Set("Show Removed", "false");
            Assert.Empty(h.On("removed"));
            Assert.Null(h.Doc.Objects.FindId(unit.Guid));
        }

        [Fact]
        public void TransformerCommand_RunsAndMovesThroughTheEvents()
        {
            using var h = new Harness();
            h.Connect();
            // The command must run and report Success while connected.
            Assert.Equal(Result.Success, HostServices.RunCommand("CollabFabTransformer"));
            var unit = h.Submit();
            // TransformWithEvents goes through the same document events as a user edit. The server
            // therefore receives the move and the box moves as well: 900 + 5 = 905.
            CollabFabTransformer.Instance.TransformWithEvents(h.Doc.Objects.FindId(unit.Guid), Transform.Translation(0, 0, 5));
            var sent = h.WaitForMessage(CollabFab.MessageType.FinalizationModification).Units!.Single();
            Harness.AssertAt(new Point3d(600, -400, 905), CollabFab.Unit.PoseToPlane(sent.Pose)!.Value.Origin);
            Harness.AssertAt(new Point3d(600, -400, 905), Harness.Origin(h.Doc.Objects.FindId(unit.Guid)));
        }
    }
}
