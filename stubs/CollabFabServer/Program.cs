// STAND-IN for the CollabFab sync server (it commands robots) and the two cuRobo motion planners (they
// need a GPU), which can't be had here. One console program on 127.0.0.1 only:
//   dotnet run --project stubs/CollabFabServer -- PORT
// WebSocket at "/" keeps units in memory and relays messages; an HTTP POST on any other path plans.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CollabFab;
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace CollabFabServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            using var server = new SyncServer(port);
            Console.WriteLine($"CollabFab server stand-in on ws://127.0.0.1:{port}/ and http://127.0.0.1:{port}/<planner>");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public sealed class SyncServer : IDisposable
    {
        /// <summary>
        /// Reach of the robot, in planner units (metres), around its base at the origin.
        /// </summary>
        public const double Reach = 1.5;

        /// <summary>
        /// Units kept by Guid, removed ones included.
        /// </summary>
        public Dictionary<Guid, Unit> Units { get; } = new();

        private readonly HttpServer _server;

        public SyncServer(int port)
        {
            _server = new HttpServer(IPAddress.Loopback, port);
            _server.AddWebSocketService<SyncSession>("/", session => session.Units = Units);
            _server.OnPost += (_, e) => Plan(e.Request, e.Response);
            _server.Start();
        }

        public void Dispose() => _server.Stop();

        /// <summary>
        /// A target is reachable when its position, times curobo_scale, lies within Reach of the base;
        /// the motion starts at the request's start and turns the first joint toward each target.
        /// </summary>
        private static void Plan(WebSocketSharp.Net.HttpListenerRequest request, WebSocketSharp.Net.HttpListenerResponse response)
        {
            CuroboCall? call;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                try { call = CuroboCall.FromJson(reader.ReadToEnd()); }
                catch (JsonException) { call = null; }
            }
            var targets = call?.Targets?.Select(t => t.ToArray()).ToArray();
            if (call?.MessageType != MessageType.CuroboCall || targets is null || targets.Any(t => t.Length < 3))
            {
                response.StatusCode = 400;
                response.Close();
                return;
            }
            var scale = call.CuroboScale ?? 1.0;
            var start = call.Start?.ToArray() ?? Array.Empty<double>();
            var motion = new List<double[]> { start };
            var reachable = true;
            foreach (var target in targets)
            {
                double x = target[0] * scale, y = target[1] * scale, z = target[2] * scale;
                reachable &= Math.Sqrt(x * x + y * y + z * z) <= Reach;
                var joints = start.ToArray();
                if (joints.Length > 0) joints[0] = Math.Atan2(y, x);
                motion.Add(joints);
            }
            var body = Encoding.UTF8.GetBytes(CuroboCall.ComputeResponse(motion, reachable ? Reachability.Reachable : Reachability.Unreachable).ToJson(false));
            response.ContentType = "application/json";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }

    public class SyncSession : WebSocketBehavior
    {
        internal Dictionary<Guid, Unit> Units = null!;

        protected override void OnMessage(MessageEventArgs e)
        {
            var message = Message.FromJson(e.Data);
            if (message is null) return;
            var units = message.Units?.Where(u => u is not null).ToArray() ?? Array.Empty<Unit>();
            lock (Units)
            {
                switch (message.Type)
                {
                case MessageType.GetAllUnits:
                    Send(Reply(MessageType.GetAllUnits, Units.Values));
                    break;
                case MessageType.Submit:
                case MessageType.FinalizationModification:
                    foreach (var unit in units) Units[unit.Guid] = unit;
                    Sessions.Broadcast(Reply(message.Type == MessageType.Submit ? MessageType.FinalizationCreate : message.Type, units));
                    break;
                case MessageType.remove:
                case MessageType.Restore:
                    var kept = units.Where(u => Units.ContainsKey(u.Guid)).Select(u => Mark(Units[u.Guid], u, message.Type == MessageType.remove)).ToArray();
                    Sessions.Broadcast(Reply(message.Type == MessageType.remove ? MessageType.FinalizationDeletion : MessageType.Restore, kept));
                    break;
                case MessageType.PreviewModification:
                    Sessions.Broadcast(e.Data);
                    break;
                default:
                    foreach (var id in Sessions.ActiveIDs.Where(id => id != ID)) Sessions.SendTo(e.Data, id);
                    break;
                }
            }
        }

        /// <summary>
        /// A removal keeps who removed it and when; a restore clears Removed and keeps who and when.
        /// </summary>
        private static Unit Mark(Unit kept, Unit change, bool removed)
        {
            kept.Removed = removed;
            if (removed)
            {
                kept.Remover = change.Remover;
                kept.RemovalDate = change.RemovalDate;
            }
            else
            {
                kept.Restorer = change.Restorer;
                kept.RestoreDate = change.RestoreDate;
            }
            return kept;
        }

        private static string Reply(MessageType type, IEnumerable<Unit> units) =>
            new Message { Type = type, Units = units.ToArray() }.ToJson(false);
    }
}
