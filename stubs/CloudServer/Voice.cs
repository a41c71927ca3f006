// Plain stand-in for the cloud server: the voice relay of DSoundNetwork (WebSocket at "/", UDP on the same port).
//
// A session's "sound_server" message names ["127.0.0.1", port, port, room key].  The client opens ws://127.0.0.1:port/
// and sends {"room_key":k,"cmd":"join"}; it gets {"cmd":"key","key":[8 numbers]}.  Its UDP packets start with that
// key: the first one (an empty keepalive, or voice) makes the server answer {"cmd":"udp_ready"} on the WebSocket;
// the bytes after the key go, without it, to the other clients of the room that have sent UDP.  Binary WebSocket
// messages (the reliable packets) go to the other clients of the room as they are.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace CloudServer
{
    static class Voice
    {
        const int KEY = 8;
        static UdpClient udp;
        static readonly Dictionary<string, Client> by_key = new();     // hex of the key

        public static void StartUdp(int port)
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            Task.Run(UdpLoop);
        }

        public static async Task Serve(Client c)
        {
            await Sessions.Receive(c, async (data, text) =>
            {
                if (!text)
                {
                    if (c.Room != null)
                        foreach (var o in c.Room.Others(c))
                            await o.Send(data, false);
                    return;
                }
                string cmd = null, room_key = null;
                try
                {
                    using var doc = JsonDocument.Parse(data);
                    if (doc.RootElement.TryGetProperty("cmd", out var e))
                        cmd = e.ToString();
                    if (doc.RootElement.TryGetProperty("room_key", out var k))
                        room_key = k.ToString();
                }
                catch (JsonException) { }
                if (cmd != "join" || room_key == null || c.Room != null)
                {
                    c.Log("voice: unexpected message, ignored");
                    return;
                }
                Sessions.Add(Sessions.Get("voice/" + room_key), c);
                c.VoiceKey = RandomNumberGenerator.GetBytes(KEY);
                lock (by_key)
                    by_key[Convert.ToHexString(c.VoiceKey)] = c;
                c.Log("joined the voice room");
                await c.SendJson(new { cmd = "key", key = c.VoiceKey.Select(b => (int)b).ToArray() });
            });
            if (c.Room != null)
            {
                lock (by_key)
                    by_key.Remove(Convert.ToHexString(c.VoiceKey));
                Sessions.Remove(c);
                c.Log("left the voice room");
            }
        }

        static async Task UdpLoop()
        {
            while (true)
            {
                UdpReceiveResult r;
                try
                {
                    r = await udp.ReceiveAsync();
                }
                catch (SocketException)
                {
                    continue;
                }
                if (r.Buffer.Length < KEY)
                    continue;
                Client c;
                lock (by_key)
                    by_key.TryGetValue(Convert.ToHexString(r.Buffer, 0, KEY), out c);
                if (c == null)
                    continue;
                bool first = c.Udp == null;
                c.Udp = r.RemoteEndPoint;
                if (first)
                    await c.SendJson(new { cmd = "udp_ready" });
                if (r.Buffer.Length == KEY)
                    continue;       // keepalive
                var payload = r.Buffer[KEY..];
                foreach (var o in c.Room.Others(c, o => o.Udp != null))
                {
                    try { await udp.SendAsync(payload, payload.Length, o.Udp); }
                    catch (SocketException) { }
                }
            }
        }
    }
}
