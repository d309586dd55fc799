// STAND-IN for the CollabFab sync server (it commands robots) and the two cuRobo motion planners (they
// need a GPU), which can't be had here. One console program on 127.0.0.1 only:
//   dotnet run --project stubs/CollabFabServer -- PORT
// WebSocket at "/" keeps units in memory and relays messages; an HTTP POST on any other path plans.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CollabFab;
using Newtonsoft.Json;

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

        private readonly HttpListener _listener = new();
        private readonly List<WebSocket> _clients = new();

        /// <summary>
        /// Built on .NET's HttpListener: WebSocketSharp's server drops a session whose first message
        /// comes in while it opens (it calls Delegate.BeginInvoke, which .NET 8 does not support).
        /// </summary>
        public SyncServer(int port)
        {
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(Accept);
        }

        /// <summary>
        /// Stops listening and drops every client, as a server that goes away does.
        /// </summary>
        public void Dispose()
        {
            _listener.Close();
            lock (_clients) _clients.ForEach(c => c.Abort());
        }

        private async Task Accept()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException) { return; }
                _ = Task.Run(() => context.Request.IsWebSocketRequest ? Session(context) : Task.Run(() => Plan(context)));
            }
        }

        private async Task Session(HttpListenerContext context)
        {
            var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            lock (_clients) _clients.Add(socket);
            try
            {
                var buffer = new byte[1 << 16];
                while (true)
                {
                    using var data = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                        data.Write(buffer, 0, result.Count);
                    }
                    while (!result.EndOfMessage);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                        return;
                    }
                    Receive(socket, Encoding.UTF8.GetString(data.ToArray()));
                }
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
            }
            finally
            {
                lock (_clients) _clients.Remove(socket);
            }
        }

        private void Receive(WebSocket sender, string json)
        {
            var message = Message.FromJson(json);
            if (message is null) return;
            var units = message.Units?.Where(u => u is not null).ToArray() ?? Array.Empty<Unit>();
            // A client asks for all units as it opens. WebSocketSharp's client (the plug-in's) throws
            // PlatformNotSupportedException on .NET 8 when a message comes in before its OnOpen
            // handlers return (it calls Delegate.BeginInvoke), so the answer waits a moment.
            if (message.Type == MessageType.GetAllUnits) Thread.Sleep(100);
            lock (Units)
            {
                switch (message.Type)
                {
                case MessageType.GetAllUnits:
                    Send(sender, Reply(MessageType.GetAllUnits, Units.Values));
                    break;
                case MessageType.Submit:
                case MessageType.FinalizationModification:
                    foreach (var unit in units) Units[unit.Guid] = unit;
                    SendToAll(Reply(message.Type == MessageType.Submit ? MessageType.FinalizationCreate : message.Type, units), null);
                    break;
                case MessageType.remove:
                case MessageType.Restore:
                    var kept = units.Where(u => Units.ContainsKey(u.Guid)).Select(u => Mark(Units[u.Guid], u, message.Type == MessageType.remove)).ToArray();
                    SendToAll(Reply(message.Type == MessageType.remove ? MessageType.FinalizationDeletion : MessageType.Restore, kept), null);
                    break;
                case MessageType.PreviewModification:
                    SendToAll(json, null);
                    break;
                default:
                    SendToAll(json, sender);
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

        private void SendToAll(string json, WebSocket? except)
        {
            WebSocket[] clients;
            lock (_clients) clients = _clients.Where(c => c != except).ToArray();
            foreach (var client in clients) Send(client, json);
        }

        private static void Send(WebSocket client, string json)
        {
            try
            {
                lock (client) client.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// A target is reachable when its position, times curobo_scale, lies within Reach of the base;
        /// the motion starts at the request's start and turns the first joint toward each target.
        /// </summary>
        private static void Plan(HttpListenerContext context)
        {
            CuroboCall? call;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                try { call = CuroboCall.FromJson(reader.ReadToEnd()); }
                catch (JsonException) { call = null; }
            }
            var targets = call?.Targets?.Select(t => t.ToArray()).ToArray();
            var response = context.Response;
            if (context.Request.HttpMethod != "POST" || call?.MessageType != MessageType.CuroboCall || targets is null || targets.Any(t => t.Length < 3))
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
            response.ContentType = "application/json";
            response.Close(Encoding.UTF8.GetBytes(CuroboCall.ComputeResponse(motion, reachable ? Reachability.Reachable : Reachability.Unreachable).ToJson(false)), false);
        }
    }
}
