/*
 * Runs the cloud features end to end against CloudServer, a scripted HTTP and WebSocket server on
 * a loopback port, with the program's cloud-server setting pointed at its URL and restored
 * afterwards. The test thread steps the program frame by frame through RunUntil, which polls a
 * condition between frames. Meanwhile the server's threads record each request path and each
 * message the client sends in concurrent queues that the tests read. Click stands in for a pointer
 * click on a UI component. The other tests drive the multiplayer position packets, the cloud notes
 * and the voice chat, the last with a local UDP socket receiving its datagrams.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRSketch4.Dialog;
using VRSketch4.Standalone;
using VRSketchCloud;
using Xunit;
using WS = System.Net.WebSockets;

namespace VRSketch4.Tests
{
    // The cloud jobs against a cloud server of the test on 127.0.0.1 (port chosen by the OS), the program's
    // "unity_cloud_server" setting pointing at it for the test.
    public class CloudJobsTests
    {
        // HTTP: every GET answered {"success":false,...} (never registered, never paid); a WebSocket upgrade
        // gets the 'on_socket' messages ("bin:..." binary, "sleep:N" a pause of N ms), then the server reads
        // until the client closes.
        internal sealed class CloudServer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS pick a free port.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly Thread thread;
            /// <summary>
            /// Messages sent, in order, to every WebSocket client right after the handshake; with
            /// none, the server only reads.
            /// </summary>
            readonly string[] on_socket;
            /// <summary>
            /// The request target (path and query) of each connection in arrival order; one test
            /// takes the session path from the front, so it expects no plain GET to arrive first.
            /// </summary>
            public readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
            /// <summary>
            /// One entry per ReceiveAsync, not per message: a message over 4096 bytes or sent in
            /// fragments would appear as several entries.
            /// </summary>
            public readonly ConcurrentQueue<(WS.WebSocketMessageType type, byte[] data)> received = new ConcurrentQueue<(WS.WebSocketMessageType, byte[])>();
            readonly ConcurrentBag<WS.WebSocket> sockets = new ConcurrentBag<WS.WebSocket>();
            /// <summary>
            /// Set by a serving thread once its client has closed the WebSocket and read by the
            /// test thread; an exception in the receive loop leaves it false.
            /// </summary>
            public volatile bool socket_closed;
            volatile bool stopping;
            /// <summary>
            /// Each accepted client with its serving thread, locked because the accept thread adds
            /// while Dispose enumerates.
            /// </summary>
            readonly System.Collections.Generic.List<(TcpClient, Thread)> clients = new System.Collections.Generic.List<(TcpClient, Thread)>();

            public CloudServer(params string[] on_socket)
            {
                this.on_socket = on_socket;
                // The listener is started before the accept thread, so Url gives the bound port as
                // soon as the constructor returns.
                listener.Start();
                thread = new Thread(Run) { IsBackground = true };
                thread.Start();
            }

            /// <summary>
            /// The port the OS actually bound, read from the started listener.
            /// </summary>
            public string Url => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

            void Run()
            {
                // A SocketException from AcceptTcpClient, as when Dispose stops the listener, ends
                // the loop; the stopping flag is read only between accepts.
                while (!stopping)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (SocketException) { return; }
                    // Each client is served on its own background thread; any exception there is
                    // dropped and the client is closed when Serve ends.
                    var t = new Thread(() =>
                    {
                        try { Serve(client); }
                        catch (Exception) { }
                        client.Close();
                    }) { IsBackground = true };
                    lock (clients)
                        clients.Add((client, t));
                    t.Start();
                }
            }

            void Serve(TcpClient client)
            {
                var stream = client.GetStream();
                var head = new StringBuilder();
                // Reads one byte at a time up to the blank line that ends the headers, so no byte
                // after them, such as a WebSocket frame, leaves the stream before CreateFromStream
                // gets it; a connection closed earlier is dropped unrecorded.
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    int b = stream.ReadByte();
                    if (b < 0)
                        return;
                    head.Append((char)b);
                }
                var lines = head.ToString().Split("\r\n");
                // The second token of the request line, for example /cloudsession/d1?key=... for
                // the session socket.
                requests.Enqueue(lines[0].Split(' ')[1]);
                // 18 is the length of "Sec-WebSocket-Key:", matched in any case; without that
                // header the request is answered as plain HTTP.
                string key = lines.FirstOrDefault(l => l.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))?.Substring(18).Trim();
                if (key == null)
                {
                    // A 200 with success false for any GET, so each account or checkout call is
                    // refused; Connection: close and the return let the thread close the socket
                    // after the body.
                    var body = Encoding.UTF8.GetBytes("{\"success\":false,\"paid\":false,\"registered\":false,\"error\":\"not paid / not registered\"}");
                    var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + body.Length +
                                                        "\r\nConnection: close\r\n\r\n");
                    stream.Write(reply.Concat(body).ToArray());
                    return;
                }
                // The handshake answer: Base64 of the SHA-1 of the client's key followed by the
                // protocol's fixed GUID, which the client checks before treating the socket as
                // open.
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
                                                     "Sec-WebSocket-Accept: " + accept + "\r\n\r\n"));
                // true makes this the server side; TimeSpan.Zero turns off keep-alive pings, so
                // only the scripted messages go out.
                using var ws = WS.WebSocket.CreateFromStream(stream, true, null, TimeSpan.Zero);
                sockets.Add(ws);
                // The whole script runs before anything is read, so a sleep: entry delays every
                // message after it; each send completes before the next starts.
                foreach (var msg in on_socket)
                {
                    if (msg.StartsWith("sleep:"))
                    {
                        Thread.Sleep(int.Parse(msg.Substring(6)));
                        continue;
                    }
                    bool bin = msg.StartsWith("bin:");
                    // For example "bin:xyz" goes out as the binary message xyz, while a JSON entry
                    // goes out as text unchanged.
                    ws.SendAsync(Encoding.UTF8.GetBytes(bin ? msg.Substring(4) : msg),
                                 bin ? WS.WebSocketMessageType.Binary : WS.WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
                var buffer = new byte[4096];
                // Reads until the client's close frame; when the client began the close (state
                // CloseReceived) the server answers it, waiting at most 2 s, while after Dispose's
                // own close the state is no longer CloseReceived and no second close is sent.
                while (true)
                {
                    var r = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (r.MessageType == WS.WebSocketMessageType.Close)
                    {
                        if (ws.State == WS.WebSocketState.CloseReceived)
                            ws.CloseOutputAsync(WS.WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
                        break;
                    }
                    received.Enqueue((r.MessageType, buffer.Take(r.Count).ToArray()));
                }
                socket_closed = true;
            }

            public void Dispose()
            {
                // Order matters: closing the open sessions first lets each serving thread see the
                // client's close and return, Stop then frees the accept thread, and the 5 s joins
                // bound the wait for any thread that does not finish, whose client is then closed
                // under it.
                stopping = true;
                foreach (var ws in sockets)     // the server ends the sessions still open
                    try
                    {
                        if (ws.State == WS.WebSocketState.Open)
                            ws.CloseOutputAsync(WS.WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
                    }
                    catch (Exception) { }
                listener.Stop();
                thread.Join(5000);
                lock (clients)
                    foreach (var (client, t) in clients)
                    {
                        t.Join(5000);
                        client.Close();
                    }
            }
        }

        static void Click(Component c)
        {
            // Each IPointerClickHandler on the component's GameObject gets a new PointerEventData,
            // so the handler must sit on that same object, as with the session button's label
            // below.
            foreach (var h in c.GetComponents<IPointerClickHandler>())
                h.OnPointerClick(new PointerEventData());
        }

        static void RunUntil(Func<bool> condition, string what) => RunUntil(condition, () => what);

        /// <summary>
        /// Up to 1000 frames with a 2 ms sleep after each, so at least 2 s of real time for the
        /// server's threads; the message is built after the wait, so a Func can report state at the
        /// timeout, such as the dialog's page and status.
        /// </summary>
        static void RunUntil(Func<bool> condition, Func<string> what)
        {
            for (int i = 0; i < 1000 && !condition(); i++)
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(2);
            }
            Assert.True(condition(), "timed out waiting for " + what());
        }

        [Fact]
        public void CloudModelDlg_gets_its_session_code_and_model_list_and_the_register_call_stays_refused()
        {
            SceneFixture.EnsureStarted();
            // Saved before the server URL replaces it and restored in finally; the server itself
            // is disposed only when the method ends, after that.
            string saved = PlayerPrefs.GetString(CloudServerSetting.KEY, "");
            // The script gives the session its unique_id first, then a model list holding two demo
            // models.
            using var server = new CloudServer("{\"cmd\":\"unique_id\",\"v\":\"123456789\"}",
                "{\"cmd\":\"model_list\",\"models\":{\"demo_models\":[{\"name\":\"House\",\"hash\":\"h1\"},{\"name\":\"Bridge\",\"hash\":\"h2\"}]}}");
            PlayerPrefs.SetString(CloudServerSetting.KEY, server.Url);
            try
            {
                PlayerLoop.RunFrames(3);        // e.g. a SketchUp connection still pending closes the dialog
                CloudModelDlg.ShowCloudModelCmd(null);
                var dlg = PopupDialogsContainer.GetDialog<CloudModelDlg>();
                PlayerLoop.RunFrame();
                // The first page button starts the session socket; the wait ends when the dialog
                // shows the unique_id the server sent.
                Click(dlg.pageButtons[0]);
                RunUntil(() => dlg.sessionCodeText.text == "123456789", "the session code");
                Assert.Equal("stop", dlg.sessionBtnText.text);
                Assert.True(server.requests.TryDequeue(out string ws_path));
                // The path carries the device key, 32 uppercase letters after key=, kept for the
                // checks below.
                Assert.Matches("^/cloudsession/d1\\?key=[A-Z]{32}$", ws_path);
                string device_key = ws_path.Substring(ws_path.IndexOf('=') + 1);

                // the model list: one row per demo model, and the identity kept in cloudmodels.json
                RunUntil(() => dlg.contentRtr.GetComponentsInChildren<Button>().Length == 2,
                         () => "the model rows, on page " + PlayerPrefs.GetString("unity_cloud_model_dlg_page") + ", status " + dlg.statusBarText.text);
                Assert.Equal(new[] { "House", "Bridge" },
                             dlg.contentRtr.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>().text));
                Assert.Equal("123456789", CloudModelDlg.GetUniqueShortId());
                // Checked as raw text: only that the key, the id and a model name appear in the
                // file.
                string saved_list = File.ReadAllText(Path.Combine(Application.persistentDataPath, "cloudmodels.json"));
                Assert.Contains(device_key, saved_list);
                Assert.Contains("123456789", saved_list);
                Assert.Contains("House", saved_list);

                // the account page asks for a link code: the server refuses, no code is shown
                Click(dlg.pageButtons[1]);
                // Switching page saves it as "1" and disables that page's own button.
                Assert.Equal("1", PlayerPrefs.GetString("unity_cloud_model_dlg_page"));
                Assert.False(dlg.pageButtons[1].interactable);
                // The server's success false is what leads to this status.
                RunUntil(() => dlg.statusBarText.text == "Failed to get code", "the refusal");
                Assert.Contains(server.requests, p => p.StartsWith("/checkout/oculus/register/" + device_key + "?t="));
                // Any text with a digit or with four asterisks counts as a shown code; none may
                // appear.
                var code = dlg.contentRtr.GetComponentsInChildren<Text>().Where(t => t.text.Contains("****") || t.text.Any(char.IsDigit));
                Assert.Empty(code);
                PlayerLoop.RunFrames(30);                        // no second try before the code's 300 s
                // One checkout request in all: the 30 frames brought no retry.
                Assert.Single(server.requests, p => p.StartsWith("/checkout/"));

                // stop the session: the socket closes and the button says "connect"
                Click(dlg.sessionBtnText);
                RunUntil(() => dlg.sessionBtnText.text == "connect" && server.socket_closed, "the session to stop");
                Assert.Null(CloudModelDlg.session);
                // The code shown earlier stays in the text after the session ends.
                Assert.Contains("123456789", dlg.sessionCodeText.text);
                Click(dlg.pageButtons[0]);
                Assert.Equal("0", PlayerPrefs.GetString("unity_cloud_model_dlg_page"));
            }
            finally
            {
                PlayerPrefs.SetString(CloudServerSetting.KEY, saved);
            }
        }
    
        [Fact]
        public void MultiPlayer_position_packets_show_the_other_player_and_time_out()
        {
            SceneFixture.EnsureStarted();
            var mp = UnityEngine.Object.Instantiate(SceneLoader.Get<NetworkConn>().multiPlayerPrefab);
            try
            {
                PlayerLoop.RunFrame();
                Assert.False(mp.TryGetPositionUpdate(out var none));      // no one else: nothing to send
                Assert.Null(none);

                // Id 7 is the sender id that the packets below carry in front; the colour must
                // come from the name and differ from another name's, checked for these two names.
                mp.MsgConnected(7, "Alice");
                var alice = Assert.Single(mp.EnumOtherPlayers());
                Assert.Equal("Alice", alice.user_name);
                Assert.Equal(MultiPlayer.ColorForUserName("Alice"), alice.player_color);
                Assert.NotEqual(MultiPlayer.ColorForUserName("Bob"), alice.player_color);

                Transform head = BaroqueUI.Baroque.GetHeadTransform();
                // The head is moved and turned 90 degrees about y, giving the packet a position to
                // compare the ghost against.
                head.SetPositionAndRotation(new Vector3(0.5f, 1.6f, -0.25f), Quaternion.Euler(0, 90, 0));
                PlayerLoop.RunFrame();
                Assert.True(mp.TryGetPositionUpdate(out byte[] packet));
                for (int i = 0; i < 100000 && mp.TryGetPositionUpdate(out var later); i++)     // the schedule catches up
                    packet = later;
                // Right after draining, with no frame in between, nothing more is due.
                Assert.False(mp.TryGetPositionUpdate(out _));

                // the packet, with the sender's id in front as the server relays it, shows Alice's headset
                // where my head is (both in the same model coordinates)
                mp.CloudPlayerPosition(BitConverter.GetBytes(7).Concat(packet).ToArray());
                Assert.True(alice.IsAvatarShown);
                var ghosts = alice.model_ghosts.GetParent().GetComponentsInChildren<O_HeadSetAndController>();
                Assert.Contains(ghosts, g => Vector3.Distance(g.transform.position, head.position) < 1e-3f);

                // an object that claims more data than the packet holds is dropped; a player never connected is ignored
                var bad = new BinaryBuilder();
                bad.AddInt(7);
                bad.AddFloat(1);                                           // model scale
                // The header goes in as a float and claims five further floats, which the rest of
                // this short packet does not hold.
                bad.AddFloat(MultiPlayer.OID_CTRL_VIVE | (5 << 8));        // 5 more floats, not there
                bad.AddVector3(Vector3.zero);
                bad.AddVector3(Vector3.zero);
                mp.CloudPlayerPosition(bad.GetBuffer());
                // The ghost count must stay as it was: the bad object adds nothing.
                Assert.Equal(ghosts.Length, alice.model_ghosts.GetParent().GetComponentsInChildren<O_HeadSetAndController>().Length);
                // The valid packet under id 8, never connected, must not create a player.
                mp.CloudPlayerPosition(BitConverter.GetBytes(8).Concat(packet).ToArray());
                Assert.Single(mp.EnumOtherPlayers());

                // 5 s without data: the ghost goes, the player stays connected
                PlayerLoop.RunFrames(5 * 60 + 10);
                mp.TryGetPositionUpdate(out _);
                Assert.Null(alice.model_ghosts);
                // After the disconnect no other player is left, so there is again nothing to send.
                mp.MsgDisconnected(7, 1);
                Assert.Empty(mp.EnumOtherPlayers());
                Assert.False(mp.TryGetPositionUpdate(out _));
            }
            finally
            {
                UnityEngine.Object.Destroy(mp.gameObject);
                // Unity carries out Destroy at the end of a frame, so one frame runs before the
                // next test.
                PlayerLoop.RunFrame();
            }
        }

        [Fact]
        public void Notes_from_the_cloud_are_added_removed_and_cleared()
        {
            SceneFixture.EnsureStarted();
            const uint COL = 0x3366CC;
            // All notes share one colour, so they land in the single edge collection found by that
            // colour below; each note is two points given as six floats.
            SCommand Note(string cmd, params float[] f) => new SCommand { cmd = cmd, col = COL, f = f };
            // SketchUp's axes: (x, z, y) here
            CloudNote.MessageNote(Note("note", 0, 0, 5, 1, 0, 5));
            CloudNote.MessageNote(Note("note", 0, 3, 0, 1, 3, 0));
            CloudNote.MessageNote(Note("note", 4, 0, 0, 4, 1, 0));
            CloudNote.MessageNote(Note("note_del", 0, 3, 0, 1, 3, 0));
            var notes = UnityEngine.Object.FindObjectsOfType<CloudNote.NoteEdgeCollection>().Single(c => c.color == QCommand.ColRGB(COL));
            // Traced: the first note, (0, 0, 5) to (1, 0, 5) as sent, becomes (0, 5, 0) to (1, 5,
            // 0) here, so its midpoint is (0.5, 5, 0) and the unswapped midpoint (0.5, 0, 5) finds
            // nothing.
            Assert.Null(notes.RemoveEdges(new Vector3(0.5f, 0, 5), 0.01));      // not swapped back: nothing there
            // The second note, sent and then deleted with the same coordinates, would have had its
            // midpoint at (0.5, 0, 3).
            Assert.Null(notes.RemoveEdges(new Vector3(0.5f, 0, 3), 0.01));      // deleted
            // RemoveEdges takes away what it finds, so the same point is empty on the next call.
            Assert.Single(notes.RemoveEdges(new Vector3(0.5f, 5, 0), 0.01));
            Assert.Null(notes.RemoveEdges(new Vector3(0.5f, 5, 0), 0.01));      // gone with the sweep

            CloudNote.ClearAllNotes();                                           // a new model
            // The third note, (4, 0, 0) to (4, 1, 0) as sent, would pass through (4, 0, 0.5) here;
            // after the clear nothing is there.
            Assert.Null(notes.RemoveEdges(new Vector3(4, 0, 0.5f), 0.01));
        }

        [Fact]
        public void CloudModelDlg_sets_my_player_name_through_a_keypad_and_the_hand_teleport_option()
        {
            SceneFixture.EnsureStarted();
            string saved = PlayerPrefs.GetString(CloudServerSetting.KEY, "");
            // No script: a session socket gets no messages, and every GET gets the refusal.
            using var server = new CloudServer();
            PlayerPrefs.SetString(CloudServerSetting.KEY, server.Url);
            try
            {
                PlayerLoop.RunFrames(3);
                CloudModelDlg.ShowCloudModelCmd(null);
                var dlg = PopupDialogsContainer.GetDialog<CloudModelDlg>();
                PlayerLoop.RunFrame();
                // Opens the keypad from the dialog's SetName button, types the given name and
                // presses Enter; it returns the text the keypad showed before typing, so a second
                // call shows the name the first one set.
                string SetName(string name)
                {
                    Click(dlg.transform.Find("Canvas/UserName/SetName").GetComponent<Button>());
                    PlayerLoop.RunFrames(2);
                    var keypad = PopupDialogsContainer.GetDialog<TextKeypad>();
                    Assert.Equal("Set your name", keypad.titleText.text);
                    string shown = keypad.inputField.text;
                    keypad.inputField.text = name;
                    Click(keypad.keysRoot.GetComponentsInChildren<Button>().Single(b => b.name == "Enter"));
                    return shown;
                }
                SetName("Ana");
                // One entry sets the saved preference, the dialog's label and the multiplayer name
                // alike.
                Assert.Equal(("Ana", "Ana", "Ana"), (PlayerPrefs.GetString("unity_user_name"), dlg.customUserNameText.text, MultiPlayer.MyUserName));
                Assert.Equal("Ana", SetName(""));
                Assert.Equal("(unset, Quest ID shown)", dlg.customUserNameText.text);
                string id = CloudModelDlg.GetUniqueShortId();
                // With the name cleared, the multiplayer name falls back to a fixed label, with #
                // and the short id when there is one.
                Assert.Equal(string.IsNullOrEmpty(id) ? "Quest" : "Quest #" + id, MultiPlayer.MyUserName);

                var hands = dlg.handTrackingEnableTeleport;
                bool teleport = hands.isOn;                               // off by default
                // The option is on only when the saved value is "1"; a missing value counts as
                // off.
                Assert.Equal(PlayerPrefs.GetString("unity_hand_tracking_enable_teleport", "") == "1", teleport);
                // Each click flips both the saved "0"/"1" and what GetHandTrackingEnableTeleport
                // returns; the second click puts the option back as it was found.
                Click(hands);
                Assert.Equal(teleport ? "0" : "1", PlayerPrefs.GetString("unity_hand_tracking_enable_teleport"));
                Assert.Equal(!teleport, CloudModelDlg.GetHandTrackingEnableTeleport());
                Click(hands);
                Assert.Equal(teleport, CloudModelDlg.GetHandTrackingEnableTeleport());
                // A session may have started with the dialog; SBtnClick stops it before the server
                // is disposed.
                if (CloudModelDlg.session != null)
                    dlg.SBtnClick();                                      // the session stops
                RunUntil(() => CloudModelDlg.session == null, "the session to stop");
            }
            finally
            {
                PlayerPrefs.SetString(CloudServerSetting.KEY, saved);
            }
        }

        [Fact]
        public void Voice_chat_joins_the_room_of_the_sound_server_and_sends_its_packets_with_the_client_key()
        {
            SceneFixture.EnsureStarted();
            // A UDP socket on a free loopback port receives the voice datagrams; its port is
            // passed to InitializeAsClient along with the server's WebSocket port.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // the voice chat object of MultiPlayer (Resources/Prefabs/MultiPlayer.json lacks it)
            var go = new GameObject("DSoundNetwork");
            var comms = go.AddComponent<Dissonance.DissonanceComms>();
            var voice = go.AddComponent<DSoundNetwork>();
            try
            {
                // The server sends a key message, then a binary message of the same form as the
                // client's first packet, naming a remote player.
                using (var server = new CloudServer("{\"cmd\":\"key\",\"key\":\"AQID\"}", "bin:DSH1Bob"))
                {
                    PlayerLoop.RunFrame();
                    // The host, the server's WebSocket port, the local UDP port and the room name.
                    voice.InitializeAsClient("127.0.0.1", new Uri(server.Url).Port, ((IPEndPoint)udp.Client.LocalEndPoint).Port, "room-1");

                    // the WebSocket joins the room, then the voice pipeline's reliable packets follow in binary
                    RunUntil(() => server.received.Count >= 2, "the join and the first voice packet");
                    server.received.TryDequeue(out var join);
                    Assert.Equal(WS.WebSocketMessageType.Text, join.type);
                    // Compared as an exact string, so field order and spacing matter.
                    Assert.Equal("{\"room_key\":\"room-1\",\"cmd\":\"join\"}", Encoding.UTF8.GetString(join.data));
                    server.received.TryDequeue(out var hello);
                    Assert.Equal(WS.WebSocketMessageType.Binary, hello.type);
                    Assert.Equal("DSH1" + comms.LocalPlayerName, Encoding.UTF8.GetString(hello.data));
                    // the server's binary packets go to the voice pipeline: it learns of Bob
                    RunUntil(() => comms.FindPlayer("Bob") != null, "the remote player");

                    // unreliable packets (the keep-alive, every 3 s) go over UDP, after the client key
                    RunUntil(() => { PlayerLoop.RunFrames(10); return udp.Available > 0; }, "a keep-alive");
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    // The first datagram must be exactly these three bytes.
                    Assert.Equal(new byte[] { 1, 2, 3 }, udp.Receive(ref from));
                    Assert.Equal(0f, DSoundNetwork.GetEmittedSoundAmplitude());   // not speaking
                }
                // Five frames run after the using block has disposed the server, which closes the
                // still-open session, and before the object is destroyed.
                PlayerLoop.RunFrames(5);
            }
            finally
            {
                UnityEngine.Object.Destroy(go);
                PlayerLoop.RunFrame();
            }
        }
    }
}
