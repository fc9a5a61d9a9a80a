// Stand-in for the game's signalling and match-list server: pairs hosts and guests by room code over a WebSocket,
// relays their connection set-up, and serves GET .../matches?q= from the hosts' listings. Listens on 127.0.0.1 only.
// Start: dotnet run --project stubs/SignalServer -- PORT   (the game's NetSession.Url is then ws://127.0.0.1:PORT/signal)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Squall.SignalServer
{
    sealed class Room
    {
        public string Code;
        public Client Host;
        public JsonObject Listing;
        public int NextPeer = 1;
        public readonly Dictionary<int, Client> Guests = new Dictionary<int, Client>();
    }

    sealed class Client
    {
        public readonly WebSocket Socket;
        public readonly Channel<string> Outgoing = Channel.CreateUnbounded<string>();
        public Room Room;
        public int Peer;

        public Client(WebSocket socket) => Socket = socket;

        public void Send(JsonObject message) => Outgoing.Writer.TryWrite(message.ToJsonString());
    }

    static class Program
    {
        const string CodeLetters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        static readonly string[] ListingKeys = { "listed", "room", "name", "mode", "players", "max", "locked", "game", "state" };
        // Every room and client field is read and written under this lock.
        static readonly object Lock = new object();
        static readonly List<Room> Rooms = new List<Room>();

        static async Task Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"listening on http://127.0.0.1:{port}/ (signalling ws://127.0.0.1:{port}/signal, list http://127.0.0.1:{port}/matches)");
            while (true) _ = Serve(await listener.GetContextAsync());
        }

        static async Task Serve(HttpListenerContext context)
        {
            try
            {
                if (context.Request.IsWebSocketRequest)
                    await Talk(new Client((await context.AcceptWebSocketAsync(null)).WebSocket));
                else if (context.Request.HttpMethod == "GET" && context.Request.Url.AbsolutePath.EndsWith("/matches"))
                    await Reply(context, 200, Matches(context.Request.QueryString["q"]));
                else
                    await Reply(context, 404, "{}");
            }
            catch (Exception e) { Console.WriteLine("request failed: " + e.Message); }
        }

        static async Task Reply(HttpListenerContext context, int status, string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }

        static string Matches(string search)
        {
            search = (search ?? "").Trim();
            var matches = new JsonArray();
            lock (Lock)
                foreach (var room in Rooms)
                {
                    var listing = room.Listing;
                    if (listing == null || !Flag(listing["listed"])) continue;
                    if (!Text(listing["name"]).Contains(search, StringComparison.OrdinalIgnoreCase)
                        && !room.Code.Contains(search, StringComparison.OrdinalIgnoreCase)) continue;
                    var match = new JsonObject();
                    foreach (var key in ListingKeys)
                        if (listing[key] != null) match[key] = listing[key].DeepClone();
                    match["room"] = room.Code;
                    matches.Add(match);
                }
            return new JsonObject { ["total"] = matches.Count, ["matches"] = matches }.ToJsonString();
        }

        static async Task Talk(Client client)
        {
            var sending = Pump(client);
            var buffer = new byte[16384];
            var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var part = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    text.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    JsonObject message = null;
                    try { message = JsonNode.Parse(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length)) as JsonObject; }
                    catch (JsonException) { }
                    text.SetLength(0);
                    if (message != null) lock (Lock) Handle(client, message);
                }
            }
            catch (Exception) { }
            lock (Lock) Leave(client);
            client.Outgoing.Writer.TryComplete();
            await sending;
        }

        // Sends one message at a time, in order; closes the socket once the client has left.
        static async Task Pump(Client client)
        {
            try
            {
                await foreach (string text in client.Outgoing.Reader.ReadAllAsync())
                    await client.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
                if (client.Socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                    await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (Exception) { }
            client.Socket.Dispose();
        }

        static void Handle(Client client, JsonObject message)
        {
            switch (Text(message["t"]))
            {
                case "host":
                    if (client.Room != null) client.Send(Error("busy"));
                    else if (Number(message["v"]) != 1) client.Send(Error("version"));
                    else
                    {
                        var room = new Room { Code = NewCode(), Host = client, Listing = message["listing"] as JsonObject };
                        Rooms.Add(room);
                        client.Room = room;
                        client.Send(new JsonObject { ["t"] = "hosted", ["room"] = room.Code, ["ice"] = new JsonArray() });
                        Console.WriteLine($"room {room.Code} hosted");
                    }
                    return;

                case "join":
                    string code = Text(message["room"]).Trim().ToUpperInvariant();
                    var joined = Rooms.Find(r => r.Code == code);
                    if (client.Room != null) client.Send(Error("busy"));
                    else if (Number(message["v"]) != 1) client.Send(Error("version"));
                    else if (joined == null) client.Send(Error("no-room"));
                    else
                    {
                        client.Room = joined;
                        client.Peer = joined.NextPeer++;
                        joined.Guests[client.Peer] = client;
                        // The host hears of the peer before the guest can send it anything.
                        joined.Host.Send(new JsonObject { ["t"] = "peer", ["peer"] = client.Peer });
                        client.Send(new JsonObject { ["t"] = "joined", ["room"] = code, ["peer"] = client.Peer, ["ice"] = new JsonArray() });
                        Console.WriteLine($"room {code}: peer {client.Peer} joined");
                    }
                    return;

                case "listing":
                    if (client.Room?.Host == client && message["listing"] is JsonObject listing) client.Room.Listing = listing;
                    return;

                case "signal":
                    var to = client.Room == null ? null
                        : client.Room.Host == client ? client.Room.Guests.GetValueOrDefault(Number(message["to"]))
                        : client.Room.Host;
                    if (to == null) return;
                    message["from"] = client.Peer;
                    to.Send(message);
                    return;
            }
        }

        static void Leave(Client client)
        {
            var room = client.Room;
            if (room == null) return;
            client.Room = null;
            if (room.Host == client)
            {
                Rooms.Remove(room);
                foreach (var guest in room.Guests.Values)
                {
                    guest.Room = null;
                    guest.Send(new JsonObject { ["t"] = "closed" });
                }
                Console.WriteLine($"room {room.Code} closed");
            }
            else
            {
                room.Guests.Remove(client.Peer);
                room.Host.Send(new JsonObject { ["t"] = "left", ["peer"] = client.Peer });
                Console.WriteLine($"room {room.Code}: peer {client.Peer} left");
            }
        }

        static string NewCode()
        {
            var code = new char[5];
            do
                for (int i = 0; i < code.Length; i++) code[i] = CodeLetters[Random.Shared.Next(CodeLetters.Length)];
            while (Rooms.Exists(r => r.Code == new string(code)));
            return new string(code);
        }

        static JsonObject Error(string reason) => new JsonObject { ["t"] = "error", ["reason"] = reason };
        static string Text(JsonNode node) => node is JsonValue value && value.TryGetValue(out string text) ? text : "";
        static int Number(JsonNode node) => node is JsonValue value && value.TryGetValue(out int number) ? number : 0;
        static bool Flag(JsonNode node) => node is JsonValue value && value.TryGetValue(out bool flag) && flag;
    }
}
