/*
 * Test fixture that starts the plug-in the way the host does, points its panel at a SyncServer on
 * a free loopback port, and keeps a second WebSocket client (the observer) that records every
 * message the server relays. Tests drive the panel through PanelDriver by row label or button
 * text, and wait on the captured console output, the document's layers and objects, or the
 * observer's messages. Everything the plug-in writes with RhinoApp.WriteLine ends up in one shared
 * StringWriter. The console, the active document and the settings file are process-wide, so tests
 * run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CollabFab;
using CollabFabRH;
using CollabFabServer;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Hosting;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CollabFab.Tests
{
    /// <summary>
    /// The plug-in started as the host starts it, its panel pointed at a server stand-in on a free
    /// loopback port, and a second client (the observer) on that server.
    /// </summary>
    public sealed class Harness : IDisposable
    {
        /// <summary>
        /// Path where PanelSettings reads and writes under the redirected data folder.
        /// </summary>
        public static readonly string SettingsFile;

        /// <summary>
        /// Rhino's command line (the console here): what the plug-in wrote, so a test can wait for a line.
        /// </summary>
        private static readonly StringWriter CommandLine = new();

        /// <summary>
        /// Runs before the plug-in loads, so its settings and its console output both land in the
        /// redirected places.
        /// </summary>
        static Harness()
        {
            // Local app data (XDG_DATA_HOME here) in a folder of the tests' own.
            var dataHome = Path.Combine(Path.GetTempPath(), "collabfab-tests-" + Guid.NewGuid().ToString("N"));
            // On Linux, .NET resolves LocalApplicationData from XDG_DATA_HOME, so
            // PanelSettings.SettingsPath points into this fresh folder.
            System.Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            SettingsFile = Path.Combine(dataHome, "CollabFabRH", "panel-settings.json");
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
            Console.SetOut(TextWriter.Synchronized(CommandLine));
        }

        public readonly int Port = FreePort();
        public SyncServer Server;
        public readonly RhinoDoc Doc = RhinoDoc.Create(null);
        public CollabFabPanel Panel;
        public readonly List<Message> Received = new();
        private readonly WebSocket _observer;

        public Harness(bool keepSettings = false)
        {
            // Each harness starts without saved settings unless keepSettings is set, which lets a
            // test check what a previous panel saved.
            if (!keepSettings) File.Delete(SettingsFile);
            Server = new SyncServer(Port);
            HostServices.LoadPlugIn(typeof(CollabFabPanel).Assembly);
            Panel = (CollabFabPanel)HostServices.OpenPanel(CollabFabPanel.PanelId);
            Set("WebSocket URL", $"ws://127.0.0.1:{Port}");
            Set("Curobo URL", $"http://127.0.0.1:{Port}/robot1");
            Set("Second URL", $"http://127.0.0.1:{Port}/robot0");
            _observer = new WebSocket($"ws://127.0.0.1:{Port}/");
            // The lock is needed because the socket's thread appends while tests read through
            // ReceivedOf.
            _observer.OnMessage += (_, e) => { lock (Received) Received.Add(Message.FromJson(e.Data)!); };
            _observer.Connect();
        }

        public CuroboCommunicator Planner => Panel.CuroboCommunicator;

        public void Set(string label, params string[] values) => PanelDriver.Set(Panel, label, values);
        public void Click(string text) => PanelDriver.Click(Panel, text);
        public string Row(string label) => PanelDriver.Value(PanelDriver.Row(Panel, label));
        public string Button(string text) => PanelDriver.Rows(Panel).Select(r => PanelDriver.Value(r.Control)).First(v => v.StartsWith("[" + text + "]"));

        /// <summary>
        /// Connects and waits until the server's units are in: the client writes the snapshot's type
        /// once it has drawn it.
        /// </summary>
        public void Connect()
        {
            // Snapshot lines from earlier connections stay in the shared log, so the count taken
            // before the click is the baseline.
            var snapshots = Snapshots();
            Click("Connect");
            WaitFor(() => Snapshots() > snapshots);
        }

        private static int Snapshots()
        {
            // Counts occurrences: two snapshot lines split the log into three pieces, giving 2.
            lock (Console.Out) return CommandLine.ToString().Split("CollabFab WebSocket message type: GetAllUnits").Length - 1;
        }

        /// <summary>
        /// A missing layer gives an empty array instead of null.
        /// </summary>
        public RhinoObject[] On(string layer) => Doc.Layers.FindName(layer) is { } found ? Doc.Objects.FindByLayer(found) : Array.Empty<RhinoObject>();

        /// <summary>
        /// Single throws unless exactly one preview object exists.
        /// </summary>
        public RhinoObject Preview => On("previews").Single();

        public void Send(Message message) => _observer.Send(message.ToJson(false));

        /// <summary>
        /// Another client submits a unit; returns it once the plug-in has drawn it.
        /// </summary>
        public Unit Submit(double x = 600, double y = -400, double z = 900)
        {
            var unit = new Unit { Guid = Guid.NewGuid(), Designer = "other", Dimensions = new[] { 40.0, 100, 120 }, Pose = Unit.PlaneToPose(new Plane(new Point3d(x, y, z), Vector3d.ZAxis)), Color = System.Drawing.Color.Orange };
            Send(new Message { Type = MessageType.Submit, Units = new[] { unit } });
            // Waiting on FindId works because the object table keeps the id given in the
            // attributes when it is free.
            WaitFor(() => Doc.Objects.FindId(unit.Guid) is not null);
            return unit;
        }

        /// <summary>
        /// Selects the object alone and moves it as Rhino's Move does.
        /// </summary>
        public void Move(RhinoObject obj, double dx, double dy, double dz)
        {
            // Every other object is deselected first so that TransformSelected moves only obj.
            foreach (var o in Doc.Objects) o.Select(false);
            obj.Select(true);
            HostServices.TransformSelected(Transform.Translation(dx, dy, dz));
        }

        public Message[] ReceivedOf(MessageType type)
        {
            lock (Received) return Received.Where(m => m.Type == type).ToArray();
        }

        public Message WaitForMessage(MessageType type)
        {
            WaitFor(() => ReceivedOf(type).Length > 0);
            // Returns the earliest message of that type, even if it arrived before this call.
            return ReceivedOf(type)[0];
        }

        public static Point3d Origin(RhinoObject obj)
        {
            var plane = Plane.WorldXY;
            // The instance transform applied to WorldXY carries its origin to the translation
            // part; a translation of (10, 0, 0) gives origin (10, 0, 0).
            plane.Transform(((InstanceObject)obj).InstanceXform);
            return plane.Origin;
        }

        public static void AssertAt(Point3d expected, Point3d actual) => Assert.True(expected.DistanceTo(actual) < 1e-6, $"{actual} is not at {expected}");

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!condition() && clock.Elapsed.TotalSeconds < seconds) Thread.Sleep(20);
            // The condition is checked once more after the timeout, so a result that arrives on
            // the last poll still passes.
            Assert.True(condition(), "condition not met in time");
        }

        public void Dispose()
        {
            _observer.Close();
            Panel.Dispose();
            Server.Dispose();
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose a free port; the listener is stopped so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
