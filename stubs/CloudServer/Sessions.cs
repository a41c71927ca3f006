// Plain stand-in for the cloud server: the WebSocket sessions (SessionLink, CloudSession, MultiPlayerNetworking).
//
// A room holds the clients of one session; what a client sends goes to the others of its room.
//  - "m/<file>" (/cloudsession/m/<file>?name=, SessionLink): a joining player gets {"cmd":"welcome","id":n},
//    {"cmd":"sound_server","names":["127.0.0.1",port,port,room key]} (Voice.cs), {"cmd":"connected","id":i,"name":s}
//    for each player there; those get "connected" for it, later {"cmd":"disconnected","id":n,"count":players left}.
//  - "collab/<code>" (/collab/<code>?name=, MultiPlayerNetworking): the same; ?sketchup=1 is SketchUp, the host,
//    no player.  A headset's binary messages are a wire-protocol stream (GenericThreadConnection): its frames
//    without "cmd" (positions) go to the other headsets, the others to SketchUp (dropped while none is there);
//    SketchUp's go to every headset.
//  - "d1/<id>" (/cloudsession/d1?key=<device key>, CloudSession): the headset gets {"cmd":"unique_id","v":id}
//    (6 digits made from the key) and {"cmd":"model_list","models":...}; the SketchUp side (?code=<id>) and it
//    relay to each other; when SketchUp leaves, the headset gets {"cmd":"close_link"}.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CloudServer
{
    class Client
    {
        public WebSocket Ws;
        public Room Room;
        public int Id;
        public string Name = "";
        public bool SketchUp;
        public byte[] Pending = new byte[0];    // the start of an incomplete frame (collab headsets)
        public byte[] VoiceKey;                 // voice: the key that starts its UDP packets, and their source
        public IPEndPoint Udp;
        readonly SemaphoreSlim send_lock = new(1, 1);

        // one send (or close) at a time; a broken link is the receive loop's business
        async Task Locked(Func<Task> action)
        {
            await send_lock.WaitAsync();
            try { await action(); }
            catch (Exception) { }
            finally { send_lock.Release(); }
        }

        public Task Send(byte[] data, bool text) => Locked(() => Ws.State != WebSocketState.Open ? Task.CompletedTask
            : Ws.SendAsync(data, text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, CancellationToken.None));

        public Task SendJson(object obj) => Send(Encoding.UTF8.GetBytes(Program.ToJson(obj)), true);

        public Task Close() => Locked(() => Ws.State != WebSocketState.Open && Ws.State != WebSocketState.CloseReceived ? Task.CompletedTask
            : Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));

        public void Log(string what) => Console.WriteLine($"[{Room?.Name ?? "voice"}] #{Id}{(SketchUp ? " (SketchUp)" : "")} {what}");
    }

    class Room
    {
        public string Name;
        public readonly string VoiceKey = Guid.NewGuid().ToString("N");
        public readonly List<Client> Clients = new();
        public readonly SemaphoreSlim Gate = new(1, 1);      // joining and leaving, one at a time
        public int NextId;

        public Client[] Others(Client c, Func<Client, bool> which = null)
        {
            lock (Clients)
                return Clients.Where(o => o != c && (which == null || which(o))).ToArray();
        }
    }

    static class Sessions
    {
        const int MAX_MESSAGE = 256 << 20;
        static readonly Dictionary<string, Room> rooms = new();

        // rooms stay once made: the ids go on counting, the voice key stays
        public static Room Get(string name)
        {
            lock (rooms)
                return rooms.TryGetValue(name, out var room) ? room : rooms[name] = new Room { Name = name };
        }

        public static void Add(Room room, Client c)
        {
            lock (room.Clients)
            {
                c.Id = room.NextId++;
                room.Clients.Add(c);
            }
            c.Room = room;
        }

        // the players that remain
        public static int Remove(Client c)
        {
            lock (c.Room.Clients)
            {
                c.Room.Clients.Remove(c);
                return c.Room.Clients.Count(o => !o.SketchUp);
            }
        }

        static string ShortId(string key) => (key.Aggregate(17u, (h, ch) => h * 31 + ch) % 1000000).ToString("D6");

        public static async Task Accept(HttpListenerContext ctx, string[] parts)
        {
            var q = ctx.Request.QueryString;
            string room = null;
            if (parts.Length == 3 && parts[0] == "cloudsession" && parts[1] == "m" && parts[2] != "")
                room = "m/" + parts[2];
            else if (parts.Length == 2 && parts[0] == "collab" && parts[1] != "")
                room = "collab/" + parts[1];
            else if (parts.Length == 2 && parts[0] == "cloudsession" && parts[1] == "d1" && (q["code"] ?? q["key"]) != null)
                room = "d1/" + (q["code"] ?? ShortId(q["key"]));
            else if (!(parts.Length == 1 && parts[0] == ""))
            {
                Console.WriteLine("WebSocket to an unknown path: " + ctx.Request.Url.AbsolutePath);
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
            var c = new Client { Ws = ws, Name = q["name"] ?? "", SketchUp = q["sketchup"] == "1" || q["code"] != null };
            try
            {
                if (room == null)
                    await Voice.Serve(c);
                else
                {
                    await Joined(c, room);
                    await Receive(c, (data, text) => Relay(c, data, text));
                    await Left(c);
                }
            }
            finally
            {
                await c.Close();
                ws.Dispose();
            }
        }

        // every whole message, until the client closes or the link breaks
        public static async Task Receive(Client c, Func<byte[], bool, Task> on_message)
        {
            var buffer = new byte[65536];
            var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await c.Ws.ReceiveAsync(buffer, CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, r.Count);
                    if (message.Length > MAX_MESSAGE)
                        throw new InvalidDataException("message too long");
                    if (!r.EndOfMessage)
                        continue;
                    var data = message.ToArray();
                    message.SetLength(0);
                    await on_message(data, r.MessageType == WebSocketMessageType.Text);
                }
            }
            catch (Exception e)
            {
                c.Log("link broken: " + e.Message);
            }
        }

        static async Task Joined(Client c, string room_name)
        {
            var room = Get(room_name);
            await room.Gate.WaitAsync();
            try
            {
                Add(room, c);
                c.Log("joined" + (c.Name != "" ? " as " + c.Name : ""));
                if (room.Name.StartsWith("d1/"))
                {
                    if (!c.SketchUp)
                    {
                        await c.SendJson(new { cmd = "unique_id", v = room.Name.Substring(3) });
                        await c.SendJson(new { cmd = "model_list", models = Program.ModelList() });
                    }
                    return;
                }
                if (c.SketchUp)
                    return;
                await c.SendJson(new { cmd = "welcome", id = c.Id });
                await c.SendJson(new { cmd = "sound_server", names = new[] { "127.0.0.1", Program.Port + "", Program.Port + "", room.VoiceKey } });
                foreach (var o in room.Others(c, o => !o.SketchUp))
                    await c.SendJson(new { cmd = "connected", id = o.Id, name = o.Name });
                foreach (var o in room.Others(c))
                    await o.SendJson(new { cmd = "connected", id = c.Id, name = c.Name });
            }
            finally { room.Gate.Release(); }
        }

        static async Task Left(Client c)
        {
            var room = c.Room;
            await room.Gate.WaitAsync();
            try
            {
                int remaining = Remove(c);
                c.Log($"left; {remaining} player(s) remain");
                foreach (var o in room.Others(c))
                    if (room.Name.StartsWith("d1/"))
                    {
                        if (c.SketchUp)
                            await o.SendJson(new { cmd = "close_link" });
                    }
                    else if (!c.SketchUp)
                        await o.SendJson(new { cmd = "disconnected", id = c.Id, count = remaining });
            }
            finally { room.Gate.Release(); }
        }

        static async Task Relay(Client c, byte[] data, bool text)
        {
            var room = c.Room;
            bool collab = room.Name.StartsWith("collab/");
            if (collab && !text && !c.SketchUp)
            {
                foreach (var (frame, cmd) in Frames(c, data))
                {
                    var to = room.Others(c, o => cmd == null ? !o.SketchUp : o.SketchUp);
                    if (cmd != null)
                        c.Log($"\"{cmd}\" ({frame.Length} bytes) -> " + (to.Length > 0 ? "SketchUp" : "nobody: no SketchUp in the session"));
                    foreach (var o in to)
                        await o.Send(frame, false);
                }
                return;
            }
            var others = room.Others(c, collab && c.SketchUp ? o => !o.SketchUp : null);
            if (text)
                c.Log($"{Shorten(Encoding.UTF8.GetString(data))} -> {others.Length} client(s)");
            else if (c.SketchUp || room.Name.StartsWith("d1/"))
                c.Log($"{data.Length} bytes -> {others.Length} client(s)");
            foreach (var o in others)
                await o.Send(data, text);
        }

        static string Shorten(string s) => s.Length <= 200 ? s : s.Substring(0, 200) + "...";

        // the whole frames of a headset's stream: 4-byte little-endian length, the JSON, its "rawlength" bytes
        static List<(byte[] frame, string cmd)> Frames(Client c, byte[] data)
        {
            var buf = c.Pending.Length == 0 ? data : c.Pending.Concat(data).ToArray();
            var list = new List<(byte[], string)>();
            int pos = 0;
            try
            {
                while (buf.Length - pos >= 4)
                {
                    int len = BinaryPrimitives.ReadInt32LittleEndian(buf.AsSpan(pos));
                    if (len <= 0 || len > MAX_MESSAGE)
                        throw new InvalidDataException("bad frame length " + len);
                    if (buf.Length - pos - 4 < len)
                        break;
                    string cmd = null;
                    long raw = 0;
                    using (var doc = JsonDocument.Parse(buf.AsMemory(pos + 4, len)))
                    {
                        if (doc.RootElement.TryGetProperty("cmd", out var e))
                            cmd = e.ToString();
                        if (doc.RootElement.TryGetProperty("rawlength", out var r) && r.TryGetInt64(out long n) && n > 0)
                            raw = n;
                    }
                    if (buf.Length - pos - 4 - len < raw)
                        break;
                    int total = 4 + len + (int)raw;
                    list.Add((buf[pos..(pos + total)], cmd));
                    pos += total;
                }
            }
            catch (Exception e) when (e is JsonException || e is InvalidDataException)
            {
                c.Log("not the wire protocol, dropped: " + e.Message);
                pos = buf.Length;
            }
            c.Pending = buf[pos..];
            return list;
        }
    }
}
