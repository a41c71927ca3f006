/*
 * Tests the editing tools of the running scene from end to end: a fixture stands in for SketchUp,
 * swapping its own listener into NetworkConn, connecting to it and streaming a four-face model in
 * the app's length-prefixed JSON framing. Each test selects a tool for the right controller, moves
 * the hand anchor and presses the simulated trigger over a set number of player-loop frames, then
 * checks the edit messages the app sent back. Frames both runs the app and drains its replies, so
 * every wait in a test goes through the fixture. WithTool restores the hand, buttons, selection
 * and previous tool afterwards, since the scene and the connection are shared by all tests of the
 * class.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BaroqueUI;
using UnityEngine;
using VRSketch4;
using Xunit;
using Xunit.Abstractions;

namespace VRSketch4.Tests
{
    // The editing tools of the started scene, driven with the right controller (the rig's hand anchor, OVRInput)
    // over a small model that a SketchUp stand-in sends on a loopback socket that NetworkConn accepts.  Each job
    // is checked by the edit operations that reach SketchUp's end.
    public class EditingToolsJobsTests : IClassFixture<EditingToolsJobsTests.SketchUpWithFloor>
    {
        /// <summary>
        /// Face ids that the fixture gives to the faces it sends, and that the tests expect back in
        /// "id" and "id_list" fields.
        /// </summary>
        public const int FLOOR = 100, RED_FACE = 101, STEP = 102, STEP_WALL = 103;

        // SketchUp's end of the link: sends the model as the extension does, answers "feedback" with "cancelwait"
        public sealed class SketchUpWithFloor : IDisposable
        {
            readonly TcpClient client = new TcpClient();
            readonly NetworkStream stream;
            // NetworkConn listens on its fixed port 17352; the stand-in connects to a port of the OS's
            // choice, put in its place (the accepting is NetworkConn's own, in FixedUpdate)
            static readonly System.Reflection.FieldInfo listener_field =
                typeof(NetworkConn).GetField("listener", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0), app_listener;

            /// <summary>
            /// The client connects before any frame runs, so the connection waits in the listener's
            /// backlog until NetworkConn accepts it during a frame. All model messages are written
            /// into the socket at once, and the app reads them as later frames run.
            /// </summary>
            public SketchUpWithFloor()
            {
                SceneFixture.EnsureStarted();
                var net = SceneLoader.Get<NetworkConn>();
                // Read before the swap on the next lines so that Dispose can restore it.
                app_listener = (TcpListener)listener_field.GetValue(net);
                listener.Start();
                listener_field.SetValue(net, listener);
                client.Connect((IPEndPoint)listener.LocalEndpoint);
                client.ReceiveTimeout = 5000;
                stream = client.GetStream();
                // The geometry object before loading, so that Ready can tell when the model's
                // geometry has been replaced by the one sent here.
                var old_geometry = SceneLoader.Get<Model>().geometry;
                double[] identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                Send(Cmd("clearmodel", new { transform = new double[6], v = new double[] { 1, 0, 24 }, id = 150100 }));
                Send(Cmd("materials", new { names = new[] { "Red" }, transform = identity }));
                Send(Cmd("material", new { id = 0, name = "Red", names = new[] { "Red", "" }, v = new double[] { 0x0000FF, 1, 39.37, 39.37, 0 } }));
                Send(Cmd("start_update", new { transform = identity, id_list = new[] { 0 }, v = new double[0], history = new string[0], undone_ops = 0 }));
                // The only message with raw bytes: the binary face records built by Faces, with
                // their length added as "rawlength" by Send.
                Send(Cmd("setentities", new { id = 0, transform = new double[] { 0, 0, 0, 200, 40, 20 }, v = new double[] { 0 } }), Faces());
                Send(Cmd("modelcomplete", new { v = new double[] { 0 } }));
                Send(Cmd("texturescomplete", new { names = new string[0] }));
                Send(Cmd("setconfig", new { name = "allowed_actions", v = Enumerable.Repeat(1.0, 12).ToArray() }));
                var tsel = SceneLoader.Get<ToolSelectionUI>();
                // Loading is done when the geometry was replaced, the loader reports no load in
                // progress and the tool selection has activated its tools.
                bool Ready() => SceneLoader.Get<Model>().geometry != old_geometry && !SceneLoader.Get<CreateBase>().IsLoadingModel() && tsel.tools_activated;
                // Up to 1000 single frames, each also answering any "feedback" the app sends while
                // loading.
                for (int i = 0; i < 1000 && !Ready(); i++)
                    Frames(1);
                Assert.True(Ready(), "the model did not load");
                // Extra frames after loading, before the first test acts.
                Frames(20);
            }

            /// <summary>
            /// Builds {"cmd": cmd, ...} with one JSON field per public property of the anonymous
            /// object, each value serialized by System.Text.Json, e.g. Cmd("modelcomplete", new { v
            /// = new double[] { 0 } }) gives {"cmd":"modelcomplete","v":[0]}.
            /// </summary>
            static JsonObject Cmd(string cmd, object fields)
            {
                var o = new JsonObject { ["cmd"] = cmd };
                foreach (var p in fields.GetType().GetProperties())
                    o[p.Name] = JsonSerializer.SerializeToNode(p.GetValue(fields));
                return o;
            }

            // the faces (SketchUp: inches, Z up, edges first, an edge shared by its two faces): the floor,
            // 1 m x 1 m at the origin, default material; a red square of 0.5 m beside it, from x = 2 m;
            // from x = 4 m, a step: a square of 0.5 m and the wall on its edge x = 4.5 m
            static byte[] Faces()
            {
                // The whole stream of doubles, edge records and face records interleaved in the
                // order the faces are declared.
                var d = new List<double>();
                // Maps "p,q" (both endpoints in inches, joined as text) to the id of the edge
                // already emitted from p to q.
                var edges = new Dictionary<string, int>();
                void Face(int id, double[] normal, int material, params double[][] loop)
                {
                    // A face record: its normal (3 values), the material, -1, the number of edges,
                    // then one edge id per edge of the loop.
                    var face = new List<double>(normal) { material, -1, loop.Length };
                    for (int i = 0; i < loop.Length; i++)
                    {
                        // Each step takes the edge from point i to the next, wrapping from the
                        // last point back to the first; coordinates are turned from meters to
                        // inches.
                        double[] p = loop[i].Select(c => c / 0.0254).ToArray(), q = loop[(i + 1) % loop.Length].Select(c => c / 0.0254).ToArray();
                        // The same edge walked in the other direction by an earlier face: no new
                        // edge record, the face refers to it by its negated id. For example the
                        // step's edge (4.5,0)->(4.5,0.5) is 1009, and the wall, which walks it
                        // from (4.5,0.5) to (4.5,0), adds -1009.
                        if (edges.TryGetValue(string.Join(",", q.Concat(p)), out int back))
                        {
                            face.Add(-back);
                            continue;
                        }
                        // New edge ids count up from 1000 in order of creation: the floor gets
                        // 1000 to 1003, the red square 1004 to 1007, the step 1008 to 1011 and the
                        // wall 1012 to 1014.
                        int edge = edges[string.Join(",", p.Concat(q))] = 1000 + edges.Count;
                        // The edge record is written before the face record that uses it. The
                        // multiple of 2048 in its header is 6, the number of coordinates that
                        // follow the id, as for faces on the next lines.
                        d.AddRange(new double[] { 1 + 64 + 6 * 2048, edge }.Concat(p).Concat(q));
                        face.Add(edge);
                    }
                    // The face's header carries face.Count, the number of values after the id,
                    // times 2048.
                    d.AddRange(new double[] { 2 + face.Count * 2048, id }.Concat(face));
                }
                double[] P(double x, double y, double z) => new[] { x, y, z };
                double[] up = P(0, 0, 1);
                // Floor and step use material -1, the red square uses 0, the id of the "Red"
                // material sent by the constructor.
                Face(FLOOR, up, -1, P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0));
                Face(RED_FACE, up, 0, P(2, 0, 0), P(2.5, 0, 0), P(2.5, 0.5, 0), P(2, 0.5, 0));
                Face(STEP, up, -1, P(4, 0, 0), P(4.5, 0, 0), P(4.5, 0.5, 0), P(4, 0.5, 0));
                // The wall's normal points along +x, and its loop starts with the step's shared
                // edge walked backwards.
                Face(STEP_WALL, P(1, 0, 0), -1, P(4.5, 0.5, 0), P(4.5, 0, 0), P(4.5, 0, 0.5), P(4.5, 0.5, 0.5));
                // Each double is turned into its 8 bytes in the machine's byte order.
                return d.SelectMany(BitConverter.GetBytes).ToArray();
            }

            /// <summary>
            /// Frames one message as the app reads them: a 4-byte little-endian length of the UTF-8
            /// JSON, the JSON, then the raw bytes if any. "rawlength" is set before serializing, so
            /// the length prefix includes it.
            /// </summary>
            public void Send(JsonObject o, byte[] raw = null)
            {
                if (raw != null)
                    o["rawlength"] = raw.Length;
                var json = Encoding.UTF8.GetBytes(o.ToJsonString());
                var head = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(head, json.Length);
                stream.Write(head.Concat(json).Concat(raw ?? new byte[0]).ToArray());
            }

            /// <summary>
            /// Reads exactly n bytes, looping because a socket read may return fewer. A read of 0
            /// means the app closed the connection, which fails the test instead of looping
            /// forever.
            /// </summary>
            byte[] Bytes(int n)
            {
                var b = new byte[n];
                for (int pos = 0; pos < n;)
                {
                    int k = stream.Read(b, pos, n - pos);
                    Assert.True(k > 0, "the app closed the connection");
                    pos += k;
                }
                return b;
            }

            // n frames; what the app sent meanwhile, without the position reports.  With 'settle', more
            // frames until nothing came for 100 ms (the app's sending thread writes the messages)
            public List<(JsonObject json, byte[] raw)> Frames(int n, bool settle = false)
            {
                // The messages kept; seen is how many were there when the quiet timer was last
                // restarted.
                var got = new List<(JsonObject, byte[])>();
                var quiet = System.Diagnostics.Stopwatch.StartNew();
                // Runs at least n frames. With settle, it keeps going while a message arrived
                // within the last 100 ms, up to 1000 frames in all. E.g. Frames(10, settle: true)
                // stops after 10 frames only once 100 ms passed without a new message.
                for (int i = 0, seen = 0; i < n || (settle && quiet.ElapsedMilliseconds < 100 && i < 1000); i++)
                {
                    // A new message since the last check restarts the 100 ms quiet period.
                    if (got.Count != seen)
                    {
                        seen = got.Count;
                        quiet.Restart();
                    }
                    PlayerLoop.RunFrame();
                    // Leaves time for the app's sending thread to write to the socket before
                    // Available is checked.
                    System.Threading.Thread.Sleep(1);
                    // Drains every complete message already buffered: first the 4-byte length,
                    // then the JSON, then as many raw bytes as its "rawlength" says (0 when
                    // absent).
                    while (client.Available > 0)
                    {
                        var o = (JsonObject)JsonNode.Parse(Bytes(BinaryPrimitives.ReadInt32LittleEndian(Bytes(4))));
                        var raw = Bytes(o["rawlength"] is JsonNode r ? (int)r.GetValue<double>() : 0);
                        string cmd = (string)o["cmd"];
                        // Each "feedback" gets a "cancelwait" with its id right away. The feedback
                        // itself is still recorded, so Applied can check that it follows
                        // edit_apply.
                        if (cmd == "feedback")
                            Send(Cmd("cancelwait", new { id = (int)o["id"].GetValue<double>() }));
                        // Periodic messages are dropped so the tests see only what the tools send.
                        if (cmd != "position" && cmd != "fcache" && cmd != "my_window")
                            got.Add((o, raw));
                    }
                }
                return got;
            }

            public void Dispose()
            {
                OVRInput.Reset();
                client.Close();
                PlayerLoop.RunFrames(2);
                listener_field.SetValue(SceneLoader.Get<NetworkConn>(), app_listener);
                listener.Stop();
            }
        }

        /// <summary>
        /// The one fixture shared by every test of the class (IClassFixture), so the model and
        /// connection are loaded once.
        /// </summary>
        readonly SketchUpWithFloor su;
        /// <summary>
        /// These field initializers run for each test's instance, after the fixture's constructor
        /// has started the scene.
        /// </summary>
        readonly ToolSelectionUI tsel = SceneLoader.Get<ToolSelectionUI>();
        readonly Transform model = SceneLoader.Get<Model>().transform;
        /// <summary>
        /// Index 1 is the right controller, the one whose hand anchor is moved below; index 0 is
        /// used as the left one further down.
        /// </summary>
        readonly Controller right = Baroque.GetControllers()[1];
        readonly Transform hand = UnityEngine.Object.FindObjectOfType<OVRCameraRig>().rightHandAnchor;
        readonly ITestOutputHelper output;

        public EditingToolsJobsTests(SketchUpWithFloor su, ITestOutputHelper output)
        {
            this.su = su;
            this.output = output;
        }

        // the point (x, y, z) of the model (meters, Y up) where the hand is
        Vector3 At(float x, float y, float z) => model.TransformPoint(new Vector3(x, y, z));

        // 60 cm above the point (x, 0, z) of the model, for a laser pointing down
        Vector3 Above(float x, float z) => At(x, 0, z) + 0.6f * Vector3.up;

        /// <summary>
        /// Model meters with Y up to SketchUp inches with Z up: y and z swap. E.g. Inches(0.5, 0,
        /// 0.5) = (19.685, 19.685, 0) and Inches(0.35, 0.1, 0.55) = (13.78, 21.65, 3.94).
        /// </summary>
        static double[] Inches(double x, double y, double z) => new[] { x / 0.0254, z / 0.0254, y / 0.0254 };

        // the tool box's icon of a tool, by its prefab (the bucket's name and pointer change with its material)
        GrayTool Tool(string prefab) => tsel.GetComponentsInChildren<GrayTool>(true).Single(g => g.toolPrefab != null && g.toolPrefab.name.Replace("(Clone)", "") == prefab);

        // the right controller with the tool 'name': 'act' moves it; then the hand, the buttons,
        // the selection and the controller's tool are put back
        List<(JsonObject json, byte[] raw)> WithTool(string name, Func<List<(JsonObject, byte[])>> act)
        {
            // The tool in the right hand before the test, put back in the finally.
            GrayTool before = tsel.GetGrayTool(right);
            var (position, rotation) = (hand.position, hand.rotation);
            try
            {
                // Two frames let the tool switch take effect before act moves the hand.
                tsel.ChangeSelectedTool(right, Tool(name));
                su.Frames(2);
                var got = act();
                // Logs the messages received to the test output, for reading when an assertion
                // fails.
                foreach (var (o, _) in got)
                    output.WriteLine(o.ToJsonString());
                return got;
            }
            finally
            {
                // Runs even when act's assertions fail, so a failing test leaves no trigger held,
                // moved hand, selection or changed tool for the next test.
                OVRInput.Reset();
                hand.SetPositionAndRotation(position, rotation);
                su.Frames(2);
                var selection = SceneLoader.Get<Selection>();
                if (selection.HasSelection())
                    selection.ClearSelection();
                tsel.ChangeSelectedTool(right, before);
                su.Frames(2);
            }
        }

        /// <summary>
        /// Sets the simulated index trigger of the right Touch controller, held until reset or set
        /// again.
        /// </summary>
        void Trigger(bool pressed) => OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch, pressed);

        // the laser's target is found by a thread of the app: the hand stays until the hint shows it
        void Aim(Vector3 position, string hint)
        {
            hand.position = position;
            // Up to 1000 frames until the first hint starts with the expected text. A null hint
            // compares as not ready, since null?.StartsWith gives null, which is not true.
            for (int i = 0; i < 1000 && right.hints[0]?.StartsWith(hint) != true; i++)
                su.Frames(1);
            Assert.StartsWith(hint, right.hints[0]);
        }

        // hover at the first point, press, go through the others, release
        List<(JsonObject, byte[])> Stroke(params Vector3[] path)
        {
            // Hover: three frames at the first point before pressing, so the tool sees the target
            // before the press.
            hand.position = path[0];
            var got = su.Frames(3);
            Trigger(true);
            // Three frames pressed at the first point; with a one-point path this press and the
            // release below make a click.
            got.AddRange(su.Frames(3));
            foreach (var p in path.Skip(1))
            {
                hand.position = p;
                // Eight frames at each further point, so the tool follows the hand along the path.
                got.AddRange(su.Frames(8));
            }
            Trigger(false);
            // At least 10 frames after release, then until the messages stop for 100 ms, so the
            // edit and its apply are both collected.
            got.AddRange(su.Frames(10, settle: true));
            return got;
        }

        /// <summary>
        /// The message names in order, without "feedback" (answered by the fixture) and "selection"
        /// (sent on selection changes), leaving the edit operations.
        /// </summary>
        static string[] Cmds(List<(JsonObject json, byte[] raw)> got) =>
            got.Select(m => (string)m.json["cmd"]).Where(c => c != "feedback" && c != "selection").ToArray();

        /// <summary>
        /// Single throws if the message is missing or repeated, so a tool sending its operation
        /// twice fails here.
        /// </summary>
        static JsonObject Op(List<(JsonObject json, byte[] raw)> got, string cmd) => got.Single(m => (string)m.json["cmd"] == cmd).json;

        static void Applied(List<(JsonObject json, byte[] raw)> got, string name)
        {
            var apply = Op(got, "edit_apply");
            Assert.Equal(name, (string)apply["name"]);
            // Also checks that the app asks for feedback right after applying; the fixture has
            // answered it with "cancelwait".
            Assert.Equal("feedback", (string)got[got.FindIndex(m => m.json == apply) + 1].json["cmd"]);
        }

        /// <summary>
        /// Fails unless both have the same length and every pair differs by less than the
        /// tolerance; the message prints both lists.
        /// </summary>
        static void Near(double[] expected, IEnumerable<JsonNode> actual, double tolerance = 1e-3)
        {
            var a = actual.Select(x => x.GetValue<double>()).ToArray();
            Assert.True(expected.Length == a.Length && expected.Zip(a).All(p => Math.Abs(p.First - p.Second) < tolerance),
                        $"expected [{string.Join(", ", expected)}], got [{string.Join(", ", a)}]");
        }

        [Fact]
        public void Eraser_erases_the_face_it_touches()
        {
            // One point, 2 mm above the floor's inside, (0.2, 0.2) within the 1 m square: a press
            // and release on the floor.
            var got = WithTool("Eraser", () => Stroke(At(0.2f, 0.002f, 0.2f)));
            Assert.Equal(new[] { "edit_pick_face", "edit_delete", "edit_apply" }, Cmds(got));
            Assert.Equal(FLOOR, (int)Op(got, "edit_pick_face")["id"]);
            Applied(got, "Erase");
        }

        [Fact]
        public void PushPull_sends_the_face_and_the_distance_it_was_pulled()
        {
            // Starting on the floor at x = 0.8 and going up 0.2 m: the distance is 0.2 / 0.0254 =
            // 7.874 inches, checked to 3 decimals.
            var got = WithTool("PushPull", () => Stroke(At(0.8f, 0.002f, 0.2f), At(0.8f, 0.1f, 0.2f), At(0.8f, 0.2f, 0.2f)));
            Assert.Equal(new[] { "edit_push_pull", "edit_apply" }, Cmds(got));
            var op = Op(got, "edit_push_pull");
            Assert.Equal(FLOOR, (int)op["id"]);
            Assert.Equal(0.2 / 0.0254, op["distance"].GetValue<double>(), 3);
            Assert.Equal(1, (int)op["copy"]);          // a lone face: kept under the extrusion
            Applied(got, "Push/Pull");

            // a face with a neighbour on one of its edges is not kept
            got = WithTool("PushPull", () => Stroke(At(4.2f, 0.002f, 0.2f), At(4.2f, 0.1f, 0.2f), At(4.2f, 0.2f, 0.2f)));
            // The step's edge x = 4.5 m is shared with the wall, so its face is sent with copy 0.
            Assert.Equal((STEP, 0), ((int)Op(got, "edit_push_pull")["id"], (int)Op(got, "edit_push_pull")["copy"]));
        }

        [Fact]
        public void Pencil_draws_a_line_from_the_face_to_the_hand()
        {
            // The hand starts 2 mm above the floor, but v1 is checked at y = 0: the line starts on
            // the face, not at the hand.
            var got = WithTool("Pencil", () => Stroke(At(0.5f, 0.002f, 0.5f), At(0.4f, 0.05f, 0.5f), At(0.35f, 0.1f, 0.55f)));
            Assert.Equal(new[] { "edit_add_edge", "edit_apply" }, Cmds(got));
            var op = Op(got, "edit_add_edge");
            Near(Inches(0.5, 0, 0.5), op["v1"].AsArray());
            Near(Inches(0.35, 0.1, 0.55), op["v2"].AsArray());
            Applied(got, "Line");
        }

        [Fact]
        public void PushPull_s_sticky_hint_on_a_face_makes_no_input_point_there_while_the_left_hand_s_pencil_hovers()
        {
            // The left controller, its tool and hand position are saved here and put back in the
            // finally, as WithTool does for the right.
            Controller left = Baroque.GetControllers()[0];
            GrayTool left_before = tsel.GetGrayTool(left);
            Transform left_hand = UnityEngine.Object.FindObjectOfType<OVRCameraRig>().leftHandAnchor;
            Vector3 left_position = left_hand.position;
            var selection = SceneLoader.Get<Selection>();
            try
            {
                tsel.ChangeSelectedTool(left, Tool("Pencil"));
                left_hand.position = At(0.5f, 3f, 0.5f);        // in the air, nothing to infer from
                WithTool("PushPull", () =>
                {
                    // Input points left from earlier steps are cleared, so the assertion below
                    // sees only what appears while aiming.
                    selection.ClearInputPoints();
                    Aim(At(0.5f, 0.002f, 0.5f), "push/pull");
                    var got = su.Frames(30);                    // half a second on the face
                    Assert.Empty(selection.input_points);
                    return got;
                });
            }
            finally
            {
                left_hand.position = left_position;
                tsel.ChangeSelectedTool(left, left_before);
                su.Frames(2);
            }
        }

        [Fact]
        public void Move_moves_the_touched_face_by_the_hand_s_motion()
        {
            var got = WithTool("Move", () => Stroke(At(0.3f, 0.002f, 0.7f), At(0.2f, 0.002f, 0.75f), At(0.1f, 0.002f, 0.8f)));
            Assert.Equal(new[] { "edit_pick_face", "edit_move", "edit_apply" }, Cmds(got));
            Assert.Equal(FLOOR, (int)Op(got, "edit_pick_face")["id"]);
            var delta = Op(got, "edit_move")["delta"].AsArray();
            // Hand motion (-0.2, 0, +0.1) m in model x and z becomes a translation of (-7.874,
            // 3.937, 0) inches in SketchUp's x and y, in entries 12 to 14 of the 16 values; the
            // rest is the identity.
            Near(new[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, -0.2 / 0.0254, 0.1 / 0.0254, 0, 1 }, delta);
            Applied(got, "Move");
        }

        [Fact]
        public void FreeHand_sends_the_points_recorded_along_the_stroke()
        {
            // Six points from x = 0.9 to 0.7 m (0.9 - 5 * 0.04) at z = 0.9, rising from 2 mm to
            // 10.2 cm above the floor.
            var path = Enumerable.Range(0, 6).Select(k => At(0.9f - k * 0.04f, 0.002f + k * 0.02f, 0.9f)).ToArray();
            var got = WithTool("Freehand", () => Stroke(path));
            Assert.Equal(new[] { "edit_add_curve", "edit_apply" }, Cmds(got));
            var v = Op(got, "edit_add_curve")["v_list"].AsArray();      // on the plane of the face it starts from
            // A flat list of x, y, z triples, at least one per path point.
            Assert.True(v.Count % 3 == 0 && v.Count >= 6 * 3, v.ToJsonString());
            Near(Inches(0.9, 0, 0.9), v.Take(3));
            Near(Inches(0.7, 0, 0.9), v.TakeLast(3));
            // Every third value is SketchUp's z, the model's height: snapped to the floor, all are
            // 0 to 4 decimals.
            Assert.All(v.Where((x, i) => i % 3 == 2), z => Assert.Equal(0, z.GetValue<double>(), 4));
            Applied(got, "Freehand curve");

            // "snap to plane: off" in its menu: the curve follows the hand
            var snap = ToolBase.FindTool<T_FreeHand>().ToolMenuCommands(right).Single(m => m.columns != null);
            // The "✓" marks the column in use; column 0 turns snapping off, and column 1 in the
            // finally puts the face snap back.
            Assert.Equal(new[] { "off", "✓face", "XY", "XZ", "YZ" }, snap.columns);
            snap.column_action(0);
            try
            {
                got = WithTool("Freehand", () => Stroke(path));
            }
            finally
            {
                snap.column_action(1);
            }
            // Not snapped: the last point keeps the hand's 0.102 m height, which becomes
            // SketchUp's z.
            Near(Inches(0.7, 0.102, 0.9), Op(got, "edit_add_curve")["v_list"].AsArray().TakeLast(3));
        }

        [Fact]
        public void Photo_sends_the_picture_to_SketchUp_as_a_JPEG()
        {
            // One click with the camera tool, 30 cm above the floor.
            var got = WithTool("CameraTool", () => Stroke(At(0.5f, 0.3f, 0.3f)));
            // Only the photo is expected: Assert.Single fails if the app sent anything else.
            var (save, raw) = Assert.Single(got);
            Assert.Equal("save_photo", (string)save["cmd"]);
            Assert.Equal(raw.Length, (int)save["rawlength"]);
            // A JPEG starts with the bytes FF D8.
            Assert.True(raw.Length > 100 && raw[0] == 0xFF && raw[1] == 0xD8, "not a JPEG");
        }

        [Fact]
        public void Arc_sends_the_arc_through_the_bulge_or_a_straight_segment_without_one()
        {
            var got = WithTool("Arc", () =>
            {
                // The first stroke drags the chord from x = 0.2 to 0.4 m at z = 0.45, a chord of
                // 0.2 m.
                var arc = Stroke(At(0.2f, 0.002f, 0.45f), At(0.4f, 0.002f, 0.45f));       // the chord
                // Between strokes the hand hovers on the way to the bulge for 8 frames with the
                // trigger up.
                hand.position = At(0.3f, 0.002f, 0.4f);
                arc.AddRange(su.Frames(8));
                // A click 0.1 m from the chord's middle, which is half the chord: the arc is a
                // half circle of radius 0.1 m (3.937 inches) around the middle (0.3, 0, 0.45),
                // from -π/2 to π/2.
                arc.AddRange(Stroke(At(0.3f, 0.002f, 0.35f)));                             // the bulge: a half circle
                return arc;
            });
            Assert.Equal(new[] { "edit_arc", "edit_apply" }, Cmds(got));
            var op = Op(got, "edit_arc");
            Near(Inches(0.3, 0, 0.45), op["center"].AsArray());
            Assert.Equal(0.1 / 0.0254, op["radius"].GetValue<double>(), 3);
            Near(new[] { -Math.PI / 2, Math.PI / 2 }, new[] { op["start_angle"], op["end_angle"] });
            // The bulge lies towards smaller model z, which is SketchUp's -y.
            Near(new[] { 0, -1 / 0.0254, 0 }, op["xaxis"].AsArray());        // towards the bulge
            Assert.Equal(12, (int)op["numsegs"]);
            Applied(got, "Arc");

            got = WithTool("Arc", () =>
            {
                var straight = Stroke(At(0.2f, 0.002f, 0.25f), At(0.4f, 0.002f, 0.25f));
                // Clicking on the chord's own end gives no bulge, so the tool sends a plain edge
                // from one chord end to the other instead of an arc.
                straight.AddRange(Stroke(At(0.4f, 0.002f, 0.25f)));                        // no bulge
                return straight;
            });
            Assert.Equal(new[] { "edit_add_edge", "edit_apply" }, Cmds(got));
            Near(Inches(0.2, 0, 0.25).Concat(Inches(0.4, 0, 0.25)).ToArray(),
                 Op(got, "edit_add_edge")["v1"].AsArray().Concat(Op(got, "edit_add_edge")["v2"].AsArray()));
            Applied(got, "Arc (straight)");
        }

        [Fact]
        public void Rectangle_sends_the_four_edges_between_the_two_corners()
        {
            var got = WithTool("Rectangle", () =>
            {
                // The drag gives the two opposite corners; the click at the second corner that
                // follows ends the rectangle.
                var r = Stroke(At(0.6f, 0.002f, 0.75f), At(0.75f, 0.002f, 0.9f));
                r.AddRange(Stroke(At(0.75f, 0.002f, 0.9f)));
                return r;
            });
            Assert.Equal(new[] { "edit_add_edge", "edit_add_edge", "edit_add_edge", "edit_add_edge", "edit_apply" }, Cmds(got));
            var edges = got.Where(m => (string)m.json["cmd"] == "edit_add_edge").Select(m => m.json).ToArray();
            // The corners in the order the edges are expected, each edge going from one corner to
            // the next and the fourth back to the first.
            double[][] corners = { Inches(0.6, 0, 0.75), Inches(0.75, 0, 0.75), Inches(0.75, 0, 0.9), Inches(0.6, 0, 0.9) };
            for (int i = 0; i < 4; i++)
            {
                Near(corners[i], edges[i]["v1"].AsArray());
                Near(corners[(i + 1) % 4], edges[i]["v2"].AsArray());
            }
            Applied(got, "Rectangle");
        }

        [Fact]
        public void Bucket_samples_a_material_by_touch_then_paints_a_face_with_its_laser()
        {
            var materials = SceneLoader.Get<Model>().materials;
            // The selected material, its source UV and the bucket's tool name change when
            // sampling, so they are saved for the finally.
            var (material, uv, name) = (materials.GetSelectedMaterial(), materials.GetSelectedMaterialSourceUV(), Tool("PaintBucket").toolName);
            try
            {
                var got = WithTool("PaintBucket", () =>
                {
                    // A click on the red square, touched directly with the hand, samples its
                    // material.
                    var paint = Stroke(At(2.25f, 0.002f, 0.25f));           // touches the red face
                    Assert.Equal("got 'Red'", right.hints[0]);
                    hand.rotation = Quaternion.Euler(90, 0, 0);             // the laser points down, at the floor
                    // Aimed from 60 cm above the floor, the laser's target is found by the app's
                    // thread, so Aim waits for the hint before the click.
                    Aim(Above(0.5f, 0.5f), "paint face");
                    paint.AddRange(Stroke(Above(0.5f, 0.5f)));
                    return paint;
                });
                Assert.Equal(new[] { "edit_pick_face", "edit_paint", "edit_apply" }, Cmds(got));
                Assert.Equal(FLOOR, (int)Op(got, "edit_pick_face")["id"]);
                // The id of the "Red" material sent when loading.
                Assert.Equal(0, (int)Op(got, "edit_paint")["matid"]);       // "Red"
                Applied(got, "Paint");
            }
            finally
            {
                materials.SetSelectedMaterial(material, uv);
                Tool("PaintBucket").toolName = name;
            }
        }

        [Fact]
        public void LaserSelect_selects_the_face_it_points_at_and_tells_SketchUp()
        {
            var got = WithTool("LaserSelect", () =>
            {
                hand.rotation = Quaternion.Euler(90, 0, 0);
                Aim(Above(0.5f, 0.5f), "select face");
                return Stroke(Above(0.5f, 0.5f));
            });
            // The last "selection" message is the state after the click: only the floor.
            var selection = got.Last(m => (string)m.json["cmd"] == "selection").json;
            Assert.Equal(new[] { FLOOR }, selection["id_list"].AsArray().Select(x => (int)x));
            // Selecting is not an edit: nothing else is sent.
            Assert.Empty(Cmds(got));
        }

        [Fact]
        public void Scale_sends_the_picked_face_and_the_scaling_of_the_dragged_corner()
        {
            var got = WithTool("Scale", () =>
            {
                // The first click picks the face to scale.
                var scale = Stroke(At(0.5f, 0.002f, 0.5f));                                  // picks the floor
                // Then a drag from the floor's far corner (1, 1) to (1.5, 1.5): its distance from
                // the opposite corner at the origin grows from 1 to 1.5 m along both axes.
                scale.AddRange(Stroke(At(1, 0.002f, 1), At(1.2f, 0.002f, 1.2f), At(1.5f, 0.002f, 1.5f)));   // its far corner
                scale.AddRange(Stroke(At(1.5f, 0.002f, 1.5f)));
                return scale;
            });
            Assert.Equal(new[] { "edit_pick_face", "edit_move", "edit_apply" }, Cmds(got));
            Assert.Equal(FLOOR, (int)Op(got, "edit_pick_face")["id"]);
            // The scale is 1.5 in SketchUp's x and y and 1 in z, with no translation, because the
            // opposite corner is at the origin.
            Near(new double[] { 1.5, 0, 0, 0, 0, 1.5, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, Op(got, "edit_move")["delta"].AsArray());   // about the opposite corner
            Applied(got, "Scale");
        }

        [Fact]
        public void Notes_send_the_line_drawn_and_the_eraser_sweeping_over_it_erases_it()
        {
            // Four points in the air, 30 cm above the floor, from (0.95, 0.05) to (0.89, 0.11) in
            // x and z.
            var path = Enumerable.Range(0, 4).Select(k => At(0.95f - k * 0.02f, 0.3f, 0.05f + k * 0.02f)).ToArray();
            var got = WithTool("Notes", () => Stroke(path));
            Assert.Equal(new[] { "edit_set_note", "edit_apply" }, Cmds(got));
            var op = Op(got, "edit_set_note");
            Assert.Equal(0, (int)op["erase"]);
            var pts = op["pts"].AsArray();
            Assert.True(pts.Count % 3 == 0 && pts.Count >= 2 * 3, pts.ToJsonString());
            // The recorded note points are checked more loosely, to 0.01 inch.
            Near(Inches(0.95, 0.3, 0.05), pts.Take(3), 0.01);
            Near(Inches(0.89, 0.3, 0.11), pts.TakeLast(3), 0.01);
            Assert.Equal("Draw note", (string)Op(got, "edit_apply")["name"]);

            got = WithTool("Eraser", () =>
            {
                // Three frames at a point on the note's line before pressing, so the hint shows
                // the eraser has found the note.
                hand.position = At(0.92f, 0.3f, 0.08f);
                su.Frames(3);
                Assert.Equal("erase note", right.hints[0]);
                return Stroke(At(0.92f, 0.3f, 0.08f), At(0.9f, 0.3f, 0.1f));
            });
            Assert.Equal(new[] { "edit_set_note", "edit_apply" }, Cmds(got));
            // The erase refers to the note drawn above by its key.
            Assert.Equal((int)op["key"], (int)Op(got, "edit_set_note")["key"]);
            Assert.Equal(1, (int)Op(got, "edit_set_note")["erase"]);
            Assert.Equal("Erase note", (string)Op(got, "edit_apply")["name"]);
        }

        [Fact]
        public void Eraser_menu_cuts_then_pastes_hides_and_unhides_the_selection()
        {
            var model = SceneLoader.Get<Model>();
            // The model's paste flag is changed below and restored in the finally.
            bool could_paste = model.can_paste;
            // Runs the menu item of the right hand's current tool with that text and collects
            // three frames of messages. It fails if the item has no action.
            List<(JsonObject json, byte[] raw)> Menu(string text)
            {
                var item = tsel.GetTool(right).ToolMenuCommands(right).Single(m => m.text == text);
                Assert.NotNull(item.action);
                item.action();
                return su.Frames(3);
            }
            try
            {
                WithTool("LaserSelect", () =>
                {
                    hand.rotation = Quaternion.Euler(90, 0, 0);
                    // Selects the floor with the laser, then switches the right hand to the
                    // eraser, whose menu has the commands tested here.
                    void EraserAfterSelectingTheFloor()
                    {
                        tsel.ChangeSelectedTool(right, Tool("LaserSelect"));
                        Aim(Above(0.5f, 0.5f), "select face");
                        Stroke(Above(0.5f, 0.5f));
                        tsel.ChangeSelectedTool(right, Tool("Eraser"));
                        su.Frames(2);
                    }
                    EraserAfterSelectingTheFloor();
                    var got = Menu("hide selection");
                    // The picks and the saved selection come before the hide operation.
                    Assert.Equal(new[] { "edit_pick_face", "edit_save_old_selection", "edit_pick_face", "edit_hide", "edit_apply" }, Cmds(got));
                    Applied(got, "Hide");
                    // Hiding the floor also clears the selection.
                    Assert.False(SceneLoader.Get<Selection>().HasSelection());
                    got = Menu("unhide all");
                    Assert.Equal(new[] { "edit_unhide_all", "edit_apply" }, Cmds(got));
                    Applied(got, "Unhide all");

                    EraserAfterSelectingTheFloor();
                    model.can_paste = false;
                    // With nothing to paste, the menu item is there but has no action.
                    Assert.Null(tsel.GetTool(right).ToolMenuCommands(right).Single(m => m.text == "paste in place").action);
                    got = Menu("cut");
                    Assert.Equal(new[] { "edit_pick_face", "edit_save_old_selection", "edit_pick_face", "edit_clipboard_cut", "edit_apply" }, Cmds(got));
                    Applied(got, "Erase");
                    // The cut sets can_paste, so the paste item gets an action.
                    Assert.True(model.can_paste);
                    got = Menu("paste in place");
                    Assert.Equal(new[] { "edit_clipboard_paste_in_place", "edit_apply" }, Cmds(got).TakeLast(2));   // (after the picks that save
                    Applied(got, "Paste in place");                                                               // the selection still shown)
                    return got;
                });
            }
            finally
            {
                model.can_paste = could_paste;
            }
        }

        [Fact]
        public void SectionPlane_placed_on_a_face_cuts_away_the_side_behind_it_and_the_eraser_removes_it()
        {
            try
            {
                WithTool("SectionPlane", () =>
                {
                    // The first click on the floor places the plane, which is then still being
                    // oriented.
                    var got = Stroke(At(0.6f, 0.002f, 0.6f));
                    Assert.False(T_SectionPlane.GotSectionPlane());         // still orienting
                    // The second click, 30 cm above, sets the side: the one the hand went to is
                    // cut away.
                    got.AddRange(Stroke(At(0.6f, 0.3f, 0.6f)));
                    return got;
                });
                Assert.True(T_SectionPlane.GotSectionPlane());
                // the side the hand went to is cut away: nothing there can be picked
                Assert.False(T_SectionPlane.ConfirmPickVertex(new Vector3d(0.5, 0.1, 0.5)));
                Assert.True(T_SectionPlane.ConfirmPickVertex(new Vector3d(0.5, -0.1, 0.5)));

                var got = WithTool("Eraser", () =>
                {
                    // 1 cm above the floor at the plane's place, so the eraser's hint offers to
                    // remove the plane before the click.
                    hand.position = At(0.6f, 0.01f, 0.6f);
                    su.Frames(3);
                    Assert.Equal("remove section plane", right.hints[0]);
                    return Stroke(At(0.6f, 0.01f, 0.6f));
                });
                Assert.False(T_SectionPlane.GotSectionPlane());
                Assert.True(T_SectionPlane.ConfirmPickVertex(new Vector3d(0.5, 0.1, 0.5)));
                Assert.Empty(Cmds(got));                                    // local only
            }
            finally
            {
                // Removes a plane left by a failing test, so the cut does not reach the following
                // tests.
                if (T_SectionPlane.GotSectionPlane())
                    T_SectionPlane.EraseSectionPlane();
            }
        }
    }
}
