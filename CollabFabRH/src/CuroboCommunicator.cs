/*
 * Plans robot motions for a set of preview units by posting each unit's target poses to two
 * motion-planning HTTP servers, one per robot, and folds the two answers into one reachability
 * result. CallCurobo refreshes its settings from the panel, queries the selected robot and then
 * the other one through CallCuroboForRobot, and keeps the selected robot's trajectory as CSV
 * lines. It can also broadcast the reachable trajectories over the WebSocket client, and it
 * briefly recolors the panel on full success. Each robot's final joint axes are remembered between
 * calls, so a later plan can start where the last one ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using CollabFab;
using Eto.Drawing;
using Rhino;
using Rhino.Geometry;

namespace CollabFabRH
{
    public class CuroboCommunicator
    {
        public string URL { get; set; }
        public CollabFabPanel? Panel { get; set; }
        /// <summary>
        /// Final joint axes of the last returned motion for each robot key, seeded for keys 0 and
        /// 1. They are read as the start state when Start holds a single value.
        /// </summary>
        private readonly Dictionary<int, double[]> _lastAxesByRobot = new()
        {
            [0] = new[] { 0.0, -1.57, 0.0, 0.0, 0.0, 0.0 },
            [1] = new[] { 0.0, -1.57, 0.0, 0.0, 0.0, 0.0 }
        };
        /// <summary>
        /// Final axes of the selected robot's last reachable motion; this is the fallback start for
        /// robot keys missing from the dictionary.
        /// </summary>
        public double[] LastAxes { get; set; } = new[] { 0.0, -1.57, 0.0, 0.0, 0.0, 0.0 };
        public List<Plane> TargetPlanes { get; set; } = new();
        public List<double> Start { get; set; } = new();
        public Unit Unit { get; set; } = null;
        public bool Visualize { get; set; } = false;
        public double CuroboScale { get; set; } = 0.001;
        public double VisualScale { get; set; } = 1.0;
        public Reachability Reachability { get; set; } = Reachability.Unchecked;
        public List<string> RobotMotionCSV { get; set; } = new();
        internal CollabFabWebSocketClient WebSocketClient { get; set; } = null;
        public bool BroadcastSimulation { get; set; } = false;
        public int BroadcastRobotTag { get; set; } = -1;

        public CuroboCommunicator()
        {

        }

        /// <summary>
        /// Returns Unchecked without touching the stored Reachability when there are no previews or
        /// either URL is blank. Otherwise the combined result is also stored in Reachability.
        /// </summary>
        public Reachability CallCurobo(IEnumerable<Unit>? previewUnits)
        {
            List<Unit> previews = previewUnits?.ToList() ?? new List<Unit>();
            if (previews.Count == 0) return Reachability.Unchecked;

            // Each setting falls back to the current property value when the panel or the snapshot
            // is missing.
            CollabFabPanel.CuroboSettingsSnapshot? settings = Panel?.GetCuroboSettingsSnapshot();
            URL = settings?.CuroboUrl ?? URL;
            Start = settings?.Start ?? Start;
            Visualize = settings?.Visualize ?? Visualize;
            CuroboScale = settings?.CuroboScale ?? CuroboScale;
            VisualScale = settings?.VisualScale ?? VisualScale;
            BroadcastSimulation = settings?.BroadcastRobotSim ?? BroadcastSimulation;

            // Without a snapshot, robot 1 is selected and robot 0 is the other; any selected key
            // other than 0 pairs with 0.
            int selectedRobotKey = settings?.SelectedRobotKey ?? 1;
            int otherRobotKey = selectedRobotKey == 0 ? 1 : 0;
            BroadcastRobotTag = selectedRobotKey;

            if (string.IsNullOrWhiteSpace(URL)) {
                RhinoApp.WriteLine("Curobo URL is empty.");
                return Reachability.Unchecked;
            }

            string? otherUrl = settings?.SecondCuroboUrl;
            if (string.IsNullOrWhiteSpace(otherUrl)) {
                RhinoApp.WriteLine("Second Curobo URL is empty.");
                return Reachability.Unchecked;
            }

            Unit = previews[0];

            Dictionary<int, CuroboCall> robotMotions = new();
            // The array initializer runs the selected robot's request first. Both calls write into
            // robotMotions, which only ever receives reachable results.
            Reachability[] reachabilities = new[]
            {
                CallCuroboForRobot(previews, selectedRobotKey, URL, settings?.SelectedRobotOffset ?? -273.0, robotMotions),
                CallCuroboForRobot(previews, otherRobotKey, otherUrl, settings?.OtherRobotOffset ?? -155.0, robotMotions)
            };
            // Both robots reachable gives Reachable, exactly one gives PartialReach, and neither
            // gives Unchecked.
            Reachability = reachabilities.All(r => r == Reachability.Reachable) ? Reachability.Reachable : reachabilities.Any(r => r == Reachability.Reachable) ? Reachability.PartialReach : Reachability.Unchecked;

            // A selected-robot entry exists only if its plan came back reachable, so
            // Unit.Reachability and LastAxes change only in that case.
            if (robotMotions.TryGetValue(selectedRobotKey, out CuroboCall? selectedMotion)) {
                RobotMotionCSV = (selectedMotion.RobotMotion ?? new List<double[]>())
                    .Select(target => string.Join(",", target))
                    .ToList();
                Unit.Reachability = selectedMotion.Reachability;
                if (selectedMotion.RobotMotion?.Count > 0)
                    LastAxes = selectedMotion.RobotMotion[^1];
            } else {
                RobotMotionCSV = new List<string>();
            }

            // The broadcast carries every reachable motion keyed by robot, even when the combined
            // result is only partial.
            if (BroadcastSimulation && (WebSocketClient?.IsConnected ?? false) && robotMotions.Count > 0) {
                Message message = new Message {
                    Type = MessageType.SimulatedCommand,
                    RobotMotion = robotMotions
                };
                WebSocketClient.Send(message.ToJson(false));
            }

            if (Reachability == Reachability.Reachable) {
                if (Panel != null) {
                    RhinoApp.InvokeOnUiThread(() => Panel.BackgroundColor = Color.FromArgb(32, 178, 170, 255));
                }

                // The timer fires once on a pool thread after two seconds, which is why
                // ResetBackgroundColor marshals back to the UI thread.
                Timer resetTimer = new Timer(2000) { AutoReset = false };
                resetTimer.Elapsed += ResetBackgroundColor;
                resetTimer.Start();
            } else {
                // A partial result discards the selected robot's CSV even when its own motion was
                // reachable.
                RobotMotionCSV = new List<string>();
            }

            return Reachability;
		}

        /// <summary>
        /// Overwrites TargetPlanes on each call, so after CallCurobo it holds the other robot's
        /// planes. It updates the remembered axes from any returned motion, reachable or not, but
        /// adds to robotMotions only on Reachable.
        /// </summary>
        private Reachability CallCuroboForRobot(
            List<Unit> previews,
            int robotKey,
            string url,
            double endEffectorOffset,
            Dictionary<int, CuroboCall> robotMotions
        )
        {
            // Previews without a plane fall back to one built from their pose.
            TargetPlanes = previews
                .Select(preview => ApplyEndEffectorOffset(preview.Plane ?? Unit.PoseToPlane(preview.Pose).Value, endEffectorOffset))
                .ToList();

            IEnumerable<double[]> targets = TargetPlanes.Select(plane => Unit.PlaneToPose(plane, 1.0));
            // A one-element Start acts as a flag to continue from this robot's remembered axes.
            // Any other Start, including an empty one, is sent as given.
            IEnumerable<double> start = Start.Count == 1
                ? (_lastAxesByRobot.TryGetValue(robotKey, out double[]? robotLastAxes) ? robotLastAxes.ToList() : LastAxes.ToList())
                : Start;

            CuroboCall callSend = CuroboCall.ComputeRequest(
                targets,
                start,
                Unit.Pose,
                Unit.Dimensions,
                Visualize,
                CuroboScale,
                VisualScale);

            string result;
            using (HttpClient client = new HttpClient())
            using (StringContent requestContent = new StringContent(callSend.ToJson(false), Encoding.UTF8, "application/json"))
            {
                // Blocks the calling thread until the server answers; the two robots are queried
                // one after the other. A server that is down or does not answer in time counts as
                // a failed call.
                HttpResponseMessage response;
                try {
                    response = client.PostAsync(url, requestContent).GetAwaiter().GetResult();
                } catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException) {
                    RhinoApp.WriteLine($"Failed to connect to Curobo server for robot {robotKey}: {ex.Message}");
                    return Reachability.Unchecked;
                }
                if (!response.IsSuccessStatusCode) {
                    RhinoApp.WriteLine($"Failed to connect to Curobo server for robot {robotKey}.");
                    return Reachability.Unchecked;
                }

                result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            // A body that does not parse into a call counts as a failed robot, the same as a
            // network error.
            CuroboCall? curoboResult = CuroboCall.FromJson(result);
            if (curoboResult == null) {
                RhinoApp.WriteLine($"Invalid response from Curobo server for robot {robotKey}.");
                return Reachability.Unchecked;
            }

            if (curoboResult.RobotMotion?.Count > 0)
                _lastAxesByRobot[robotKey] = curoboResult.RobotMotion[^1];

            if (curoboResult.Reachability == Reachability.Reachable)
                robotMotions[robotKey] = curoboResult;

            return curoboResult.Reachability;
        }

        /// <summary>
        /// Plane is a value type, so moving the origin changes only the local copy that is
        /// returned. With an offset of -273 and a unit Z axis, the origin moves 273 units against
        /// the Z direction.
        /// </summary>
        private static Plane ApplyEndEffectorOffset(Plane plane, double endEffectorOffset)
        {
            plane.Origin += plane.ZAxis * endEffectorOffset;
            return plane;
        }

        /// <summary>
        /// Unsubscribes itself so the one-shot timer's event no longer holds a reference to this
        /// instance.
        /// </summary>
        private void ResetBackgroundColor(object sender, ElapsedEventArgs e) {
            Timer? resetTimer = (Timer)sender;
            resetTimer.Elapsed -= ResetBackgroundColor;
            if (Panel != null) {
                RhinoApp.InvokeOnUiThread(() => Panel.BackgroundColor = Color.FromArgb(50, 50, 50, 255));
            }
        }
    }
}
