using System;
using BaroqueUI;
using UnityEngine;
using VRSketch4;
using WebSocketSharp;

namespace VRSketchCloud
{
    /* The WebSocket link of a shared session on the cloud server (a cloud model viewed together, or a
     * collaboration session), at ws(s)://<host of the server's base URL>/<path>.  The server speaks in
     * JSON text messages:
     *   {"cmd":"welcome","id":n}                    this client is player n; the other players follow
     *   {"cmd":"connected","id":n,"name":s}         player n is here (also sent for those already there)
     *   {"cmd":"disconnected","id":n,"count":c}     player n left; c clients remain
     *   {"cmd":"sound_server","names":[host, tcp port, udp port, room key]}    voice chat (DSoundNetwork)
     *   {"cmd":"error","name":s}                    the server refuses (e.g. no such session); it closes
     * and other messages that the owner handles.  A player's position packet (MultiPlayer's format)
     * starts with the int id of its sender.
     */
    public class SessionLink
    {
        [Serializable]
        public class SessionMessage
        {
            public string cmd;
            public int id;
            public int count;
            public string name;
            public string[] names;
        }

        readonly object ws_lock = new object();
        WebSocket ws;
        readonly Transform multiplayer_parent;
        volatile bool closed;

        public MultiPlayer multiplayer { get; private set; }
        public int my_id { get; private set; } = -1;
        public bool IsClosed => closed;

        public Action<byte[]> on_binary;                    // in the network thread
        public Action<SessionMessage, string> on_text;      // in the main thread, with the JSON text
        public Action<string> on_closed;                    // in the main thread, with the error or null

        public SessionLink(string base_url, string path, Transform multiplayer_parent = null)
        {
            this.multiplayer_parent = multiplayer_parent;
            base_url = base_url.TrimEnd('/');
            if (base_url.StartsWith("http"))
                base_url = "ws" + base_url.Substring(4);
            string sep = path.Contains("?") ? "&" : "?";
            ws = new WebSocket(base_url + "/" + path + sep + "name=" + Uri.EscapeDataString(MultiPlayer.MyUserName));
            ws.OnMessage += OnMessage;
            ws.OnError += (sender, e) => Close(e.Message);
            ws.OnClose += (sender, e) => Close(null);
            ws.ConnectAsync();
        }

        void OnMessage(object sender, MessageEventArgs e)
        {
            if (closed)
                return;
            if (e.Type == Opcode.Binary)
            {
                on_binary?.Invoke(e.RawData);
                return;
            }
            string text = e.Data;
            var msg = GenericThreadConnection.FromJson<SessionMessage>(text);
            SceneLoader.OneShotEvent(() =>
            {
                if (!closed)
                    Received(msg, text);
            });
        }

        void Received(SessionMessage msg, string text)
        {
            switch (msg.cmd)
            {
                case "welcome":
                    my_id = msg.id;
                    var prefab = SceneLoader.Get<NetworkConn>().multiPlayerPrefab;
                    if (multiplayer == null && prefab != null)
                        multiplayer = multiplayer_parent != null ? UnityEngine.Object.Instantiate(prefab, multiplayer_parent)
                                                                 : UnityEngine.Object.Instantiate(prefab);
                    break;
                case "connected":
                    multiplayer?.MsgConnected(msg.id, msg.name);
                    break;
                case "disconnected":
                    multiplayer?.MsgDisconnected(msg.id, msg.count);
                    break;
                case "sound_server":
                    multiplayer?.MsgSoundServer(msg.names);
                    break;
                case "error":
                    Debug.LogWarning("cloud session: " + msg.name);
                    Close(msg.name);
                    return;
            }
            on_text?.Invoke(msg, text);
        }

        // a position packet of mine, with my id in front
        public byte[] WithMyId(byte[] packet)
        {
            var data = new byte[4 + packet.Length];
            BitConverter.GetBytes(my_id).CopyTo(data, 0);
            packet.CopyTo(data, 4);
            return data;
        }

        public void Send(string text)
        {
            lock (ws_lock)
                ws?.Send(text);
        }

        public void Send(byte[] data)
        {
            lock (ws_lock)
                ws?.Send(data);
        }

        void Close(string error)
        {
            if (closed)
                return;
            Shutdown();
            SceneLoader.OneShotEvent(() => on_closed?.Invoke(error));
        }

        public void Shutdown()
        {
            closed = true;
            lock (ws_lock)
            {
                ws?.CloseAsync();
                ws = null;
            }
            SceneLoader.OneShotEvent(() =>
            {
                if (multiplayer)
                    UnityEngine.Object.Destroy(multiplayer.gameObject);
                multiplayer = null;
            });
        }
    }

    // the bytes received by a connection, read as IBinaryConnection.Receive reads them: blocks until
    // there are some, 0 once End() was called
    class IncomingBytes
    {
        readonly TwoEndedQueue<byte[]> queue = new TwoEndedQueue<byte[]>();
        byte[] next;
        int next_index;

        public void Add(byte[] data)
        {
            if (data.Length > 0)
                queue.Enqueue(data);
        }

        public void End()
        {
            queue.Enqueue(new byte[0]);
        }

        public int Receive(byte[] input, int start, int stop)
        {
            if (next == null)
            {
                byte[] data = queue.BlockDequeue();
                if (data.Length == 0)
                {
                    queue.Enqueue(data);    // stays at the end
                    return 0;
                }
                next = data;
                next_index = 0;
            }
            int amount = Math.Min(stop - start, next.Length - next_index);
            Array.Copy(next, next_index, input, start, amount);
            next_index += amount;
            if (next_index == next.Length)
                next = null;
            return amount;
        }
    }
}
