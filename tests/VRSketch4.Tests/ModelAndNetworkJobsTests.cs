/*
 * Drives the whole started scene through its network protocol, as the desktop side would. A
 * SketchUp object connects a TCP socket, a background reader collects the length-prefixed JSON
 * messages the program sends, and Send writes commands in the same framing, with optional raw
 * bytes after the JSON. Each test sends commands, then steps the player loop with Frames, Until or
 * Wait until the scene or the received messages show the effect. All tests share the scene, so
 * LoadModel replaces the model each time. Tests that change settings, the head, tutorial state or
 * controller input restore them in finally blocks.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using VRSketch4;
using VRSketch4.Dialog;
using Xunit;

namespace VRSketch4.Tests
{
    // The jobs of Model and NetworkConn as SketchUp drives them: a loopback client on the program's
    // own port 17352 (ExtraUnityAndroid's listener, accepted by NetworkConn.FixedUpdate), commands
    // framed as GenericThreadConnection reads them, the started scene stepped frame by frame.
    public class ModelAndNetworkJobsTests
    {
        sealed class SketchUp : IDisposable
        {
            readonly Socket socket;
            readonly Thread reader;
            /// <summary>
            /// Filled by the reader thread and drained by Wait on the test thread.
            /// </summary>
            public readonly ConcurrentQueue<JsonElement> received = new ConcurrentQueue<JsonElement>();

            public SketchUp()
            {
                SceneFixture.EnsureStarted();
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect(IPAddress.Loopback, 17352);
                reader = new Thread(Read) { IsBackground = true };
                reader.Start();
                // The constructor returns only after a "my_window" message arrives, which needs
                // the frames Wait runs while waiting.
                Wait("my_window");
            }

            /// <summary>
            /// Each message is a 4-byte little-endian length, then that many bytes of JSON. When
            /// the JSON has "rawlength", that many raw bytes follow; they are read and dropped. Any
            /// exception, as when the socket closes, ends the loop and the thread.
            /// </summary>
            void Read()
            {
                try
                {
                    while (true)
                    {
                        int length = BinaryPrimitives.ReadInt32LittleEndian(Bytes(4));
                        var json = JsonDocument.Parse(Bytes(length)).RootElement;
                        if (json.TryGetProperty("rawlength", out var r))
                            Bytes(r.GetInt32());
                        received.Enqueue(json);
                    }
                }
                catch (Exception) { }      // closed
            }

            /// <summary>
            /// Receive may return fewer bytes than requested, hence the loop; a count of 0 means
            /// the peer closed, and that becomes a SocketException which ends Read.
            /// </summary>
            byte[] Bytes(int n)
            {
                var buffer = new byte[n];
                for (int pos = 0; pos < n;)
                {
                    int count = socket.Receive(buffer, pos, n - pos, SocketFlags.None);
                    if (count <= 0)
                        throw new SocketException();
                    pos += count;
                }
                return buffer;
            }

            /// <summary>
            /// The header counts only the JSON bytes, and the raw bytes follow right after. Their
            /// size travels as "rawlength", added by round-tripping the serialized object through a
            /// dictionary. For example, 20 bytes of JSON and 6 raw bytes go out as 4 + 20 + 6 = 30
            /// bytes, with 20 in the header.
            /// </summary>
            public void Send(object command, byte[] raw = null)
            {
                var json = JsonSerializer.SerializeToUtf8Bytes(command);
                if (raw != null)
                {
                    var obj = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
                    obj["rawlength"] = JsonSerializer.SerializeToElement(raw.Length);
                    json = JsonSerializer.SerializeToUtf8Bytes(obj);
                }
                var header = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(header, json.Length);
                socket.Send(header.Concat(json).Concat(raw ?? Array.Empty<byte>()).ToArray());
            }

            // runs frames until SketchUp has received a message with that 'cmd'
            public JsonElement Wait(string cmd, int frames = 300)
            {
                // Messages with another cmd are dequeued and thrown away, so a test that needs two
                // messages must wait for them in the order the program sends them.
                for (int i = 0; i < frames; i++)
                {
                    while (received.TryDequeue(out var json))
                        if (json.TryGetProperty("cmd", out var c) && c.GetString() == cmd)
                            return json;
                    PlayerLoop.RunFrame();
                    Thread.Sleep(1);
                }
                throw new TimeoutException("SketchUp received no " + cmd);
            }

            public void Dispose()
            {
                // Closing the socket makes the reader's Receive fail, so Join returns.
                socket.Close();
                reader.Join();
                Frames(10);     // NetworkConn reads "disconnected"
            }
        }

        static void Frames(int n)
        {
            // Each frame is followed by a 1 ms sleep, which gives the network and background
            // threads time between frames.
            for (int i = 0; i < n; i++)
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Stops as soon as the condition holds, and fails the test if it still does not hold after
        /// the given number of frames.
        /// </summary>
        static void Until(Func<bool> condition, int frames = 300)
        {
            for (int i = 0; i < frames && !condition(); i++)
            {
                PlayerLoop.RunFrame();
                Thread.Sleep(1);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// A flat 4x4 in the same layout as the entity data, with the translation at indices 12 to
        /// 14.
        /// </summary>
        static readonly double[] IDENTITY = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        const int GROUP = 200, GROUP_CDEF = 5;

        /// <summary>
        /// Same record layout as the geometry tests use: the type flags plus 2048 per entry, then
        /// the id, then the entries.
        /// </summary>
        static IEnumerable<double> Entity(int type_flags, int id, params double[] entries) =>
            new double[] { type_flags + entries.Length * 2048, id }.Concat(entries);

        // SketchUp's entity data of the top level (inches, Z up): a triangle of 400 x 200 inches on
        // the ground and one group, an instance of the empty definition 5
        static byte[] TopLevel()
        {
            var translation = (double[])IDENTITY.Clone();
            translation[12] = 10;
            // Three edge records, ids 1 to 3, run from (0,0,0) to (400,0,0), on to (0,200,0) and
            // back, already in inches and Z-up. Face 10, with normal (0, 0, 1), has one loop of
            // those 3 edges. The group is translated 10 inches along x.
            return Entity(1 + 64, 1, 0, 0, 0, 400, 0, 0)
                .Concat(Entity(1 + 64, 2, 400, 0, 0, 0, 200, 0))
                .Concat(Entity(1 + 64, 3, 0, 200, 0, 0, 0, 0))
                .Concat(Entity(2, 10, 0, 0, 1, -1, -1, 3, 1, 2, 3))
                .Concat(Entity(3, GROUP, new double[] { GROUP_CDEF, -1 }.Concat(translation).ToArray()))
                .SelectMany(BitConverter.GetBytes).ToArray();
        }

        // what the extension sends for a model, to the end of the textures; then the flush makes it loaded
        static Model LoadModel(SketchUp su, params string[] history) => LoadModel(su, false, history);

        static Model LoadModel(SketchUp su, bool tutorial, params string[] history)
        {
            var model = SceneLoader.Get<Model>();
            var old_geometry = model.geometry;
            // v[1] marks a tutorial model, and id carries the extension version that
            // CheckRubyVersion is later checked against.
            su.Send(new { cmd = "clearmodel", transform = new double[] { 0, 0, 0, 400, 200, 0 }, v = new double[] { 2, tutorial ? 1 : 0, 24 }, id = 150100 });
            su.Send(new { cmd = "materials", names = new string[0], transform = IDENTITY });
            // history becomes the undo list; undone_ops is clamped to that list's length.
            su.Send(new { cmd = "start_update", transform = IDENTITY, id_list = new[] { 0, GROUP_CDEF }, v = new double[0], history, undone_ops = 5 });
            su.Send(new { cmd = "setentities", id = 0 }, TopLevel());
            // The definition's six numbers are the box from (0, 0, 0) to (20, 20, 20) inches that
            // its group frame is drawn from; its entity data is empty.
            su.Send(new { cmd = "setentities", id = GROUP_CDEF, transform = new double[] { 0, 0, 0, 20, 20, 20 } }, new byte[0]);
            su.Send(new { cmd = "modelcomplete", v = new double[] { 0 } });
            su.Send(new { cmd = "texturescomplete", names = new string[0] });
            // Waits for a new Geometry, not the previous model's one, and for CreateBase to finish
            // loading.
            Until(() => model.geometry != null && model.geometry != old_geometry && !SceneLoader.Get<CreateBase>().IsLoadingModel());
            // the teleport back to the warehouse, after the teleports still going on
            Matrix4x4 last = model.transform.localToWorldMatrix;
            // Counts consecutive frames in which the model's matrix is unchanged; 15 in a row, or
            // 300 frames in all, ends the wait.
            for (int still = 0, i = 0; still < 15 && i < 300; i++)
            {
                Frames(1);
                still = model.transform.localToWorldMatrix.Equals(last) ? still + 1 : 0;
                last = model.transform.localToWorldMatrix;
            }
            return model;
        }

        static string[] ControllerTexts() =>
            BaroqueUI.Baroque.GetControllers().SelectMany(c => c.GetComponentsInChildren<Text>())
                             .Select(t => t.text).ToArray();

        // a button of the message box, as the user clicks it
        static void Click(MessageBoxDialog box, string button) =>
            box.transform.Find("Canvas/" + button).GetComponent<Button>().onClick.Invoke();

        static void Near(Vector3 expected, Vector3 actual, float eps = 1e-3f) =>
            Assert.True((expected - actual).magnitude < eps, $"expected {expected.x} {expected.y} {expected.z}, got {actual.x} {actual.y} {actual.z}");

        [Fact]
        public void Clearmodel_to_texturescomplete_fits_the_model_in_the_warehouse_and_keeps_the_undo_list()
        {
            using var su = new SketchUp();
            var model = LoadModel(su, "", "Push/Pull");

            // 10.16 m wide: scaled to 1.6 m, centered in the warehouse, 3 levels of detail
            Assert.Equal(TableauChanger.Tableau.Warehouse, TableauChanger.currentTableau);
            Assert.Equal(3, model.geometry.large_sketches.Length);
            Bounds bounds = model.GetWorldBoundsIncludingY0();
            // 400 x 200 inches is 10.16 x 5.08 m. Scaled by 1.6 / 10.16, the 200 inch side becomes
            // 0.8 m.
            Assert.Equal(1.6f, bounds.size.x, 3);
            Assert.Equal(0.8f, bounds.size.z, 3);
            Assert.Equal(0f, bounds.center.x, 3);
            Assert.Equal(0f, bounds.center.z, 3);
            Assert.False(SceneLoader.Get<SplashScreen>().IsShown);
            // The top level's only child group is GROUP.
            using (var access = model.geometry.WaitReadAccess())
                Assert.Equal(new[] { GROUP }, access.CurrentGroup().children.Select(c => c.gdef.group_id));

            // The empty first entry of the sent history is listed as "Non-VR operation"; the 5
            // undone operations sent are cut down to 2.
            Assert.Equal(new[] { "Non-VR operation", "Push/Pull" }, model.undo_history);
            Assert.Equal(2, model.undone_operations);      // no more than the list
        }

        [Fact]
        public void Setconfig_sets_the_allowed_actions_snap_scale_length_format_and_the_cloud_server()
        {
            using var su = new SketchUp();
            var model = SceneLoader.Get<Model>();
            var before = model.allowed_actions.Select(a => a ? 1.0 : 0.0).ToArray();
            var warnings = new ConcurrentQueue<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Warning) warnings.Enqueue(message); };
            Application.logMessageReceived += log;
            try
            {
                bool export_disabled() => SceneLoader.Get<ToolSelectionUI>().GetComponentsInChildren<GrayTool>(true).Any(t => t.toolName.EndsWith(" (disabled)"));
                // Seven flags are sent for a list of twelve; the five not sent become false.
                su.Send(new { cmd = "setconfig", name = "allowed_actions", v = new double[] { 1, 0, 1, 1, 0, 0, 1 } });
                su.Send(new { cmd = "setconfig", name = "snap_scale", v = new double[] { 0.5 } });
                su.Send(new { cmd = "setconfig", name = "length_format", v = new double[] { 2 } });
                su.Send(new { cmd = "setconfig", name = "cloud_server", names = new[] { "http://127.0.0.1:1" } });
                su.Send(new { cmd = "setconfig", name = "future_setting", v = new double[] { 7, 8 } });
                // The unknown setting is sent last and only logs a warning with its values joined
                // by ", ". Waiting for that warning gives the earlier settings time to be applied.
                Until(() => warnings.Contains("Unknown setting 'future_setting' would be set to 7, 8"));

                Assert.Equal(new[] { true, false, true, true, false, false, true, false, false, false, false, false }, model.allowed_actions);
                Assert.True(export_disabled());         // the toolbox's first tool, without "export"
                Assert.Equal(0.5, model.snap_scale);
                Assert.Equal(Model.LengthFormat.Engineering, model.length_format);
                Assert.Equal("http://127.0.0.1:1", SceneLoader.Get<NetworkConn>().cloud_base_url);

                su.Send(new { cmd = "setconfig", name = "allowed_actions", v = Enumerable.Repeat(1.0, 12).ToArray() });
                // Twelve 1s enable every action, and the disabled marker on the export tool goes
                // away again.
                Until(() => model.allowed_actions.All(a => a));
                Assert.False(export_disabled());
            }
            finally
            {
                // The scene is shared with later tests, so every setting changed here is set back.
                Application.logMessageReceived -= log;
                SceneLoader.Get<NetworkConn>().cloud_base_url = "https://cloud-server.example";
                model.SetConfig("allowed_actions", before);
                model.SetConfig("snap_scale", new[] { 0.035 });      // as Model.Start has them
                model.SetConfig("length_format", new[] { 0.0 });
            }
        }

        [Fact]
        public void Teleport_puts_the_SketchUp_eye_at_the_head_outside_and_keeps_the_way_back()
        {
            using var su = new SketchUp();
            var model = LoadModel(su, "");
            Transform head = BaroqueUI.Baroque.GetHeadTransform();
            var warehouse = (model.transform.localPosition, model.transform.localScale);

            // eye (100, 50, 60) inches, looking along SketchUp's y, height relative to the eye, immediate
            su.Send(new { cmd = "teleport", v = new double[] { 100, 50, 60, 0, 1, 0, 0, 1 } });
            Until(() => TableauChanger.currentTableau == TableauChanger.Tableau.Outside);
            Frames(2);
            Assert.Equal(Vector3.one, model.transform.localScale);
            // The eye at (100, 50, 60) inches in Z-up order is (100, 60, 50) in the model's Y-up
            // space, times 0.0254 for meters; at scale 1 that point lands on the head.
            Near(head.position, model.transform.TransformPoint(new Vector3(100, 60, 50) * 0.0254f));
            Assert.Null(Model.TeleportingBase.location_before_most_recent_teleport);    // came from the warehouse

            // a second one, from outside: the place before it is kept for the teleport back
            Vector3 outside = model.transform.localPosition;
            su.Send(new { cmd = "teleport", v = new double[] { 300, 50, 60, 0, 1, 0, 0, 0 } });
            Until(() => Model.TeleportingBase.location_before_most_recent_teleport != null, 120);    // after a fade out of 0.5 s
            Near(head.position, model.transform.TransformPoint(new Vector3(300, 60, 50) * 0.0254f));

            // Starting the recorded teleport puts the model back where the second teleport found
            // it.
            Model.TeleportingBase.location_before_most_recent_teleport.Start();
            Until(() => (model.transform.localPosition - outside).magnitude < 1e-3f, 120);

            new Model.TeleportingBackToWarehouse().Start();
            Until(() => TableauChanger.currentTableau == TableauChanger.Tableau.Warehouse);
            Frames(20);
            // Going back to the warehouse restores both the position and the scale taken before
            // the first teleport.
            Near(warehouse.localPosition, model.transform.localPosition);
            Near(warehouse.localScale, model.transform.localScale);
        }

        [Fact]
        public void Layers_and_scenes_are_listed_and_a_scene_teleport_hides_its_layers()
        {
            using var su = new SketchUp();
            var model = LoadModel(su, "");
            // As the asserts show, the two 1s of id_list make the first two layers visible, and
            // Trees, which has no entry, is hidden.
            su.Send(new { cmd = "layers", names = new[] { "Layer0", "Roof", "Trees" }, id_list = new[] { 1, 1 }, v = new double[] { 0 } });
            su.Send(new { cmd = "scenes", names = new[] { "Front", "Top" } });
            // set_scene's id is an index into the list of scenes, so 1 is "Top": it gets the
            // location, and its id_list hides layer 1, Roof. The id 2 points past the end of the
            // two scenes.
            su.Send(new { cmd = "set_scene", id = 1, v = new double[] { 100, 50, 60, 0, 1, 0, 0, 1 }, id_list = new[] { 1 } });
            su.Send(new { cmd = "set_scene", id = 2, v = new double[] { 1, 2, 3 } });       // no such scene
            Until(() => model.all_scenes.Count == 2 && model.all_scenes[1].v_location != null);

            Assert.Equal(new[] { ("Layer0", true), ("Roof", true), ("Trees", false) },
                         model.all_layers.Select(l => (l.name, l.visible)));
            Assert.Equal(model.all_layers.Select(l => l.visible), model.all_layers.Select(l => l.default_visible));
            Assert.False(model.cloud_layers);
            Assert.Equal(new[] { "Front", "Top" }, model.all_scenes.Select(sc => sc.name));
            Assert.Null(model.all_scenes[0].v_location);

            // the scene button when not connected for edits
            var top = model.all_scenes[1];
            // TeleportCommand applies the scene's hidden layers to visible but leaves
            // default_visible as it was.
            model.TeleportCommand(top.v_location, top.hidden_layers);
            Until(() => TableauChanger.currentTableau == TableauChanger.Tableau.Outside);
            Assert.Equal(new[] { true, false, true }, model.all_layers.Select(l => l.visible));     // as the scene has them
            Assert.True(model.all_layers[1].default_visible);
        }

        [Fact]
        public void Selection_from_SketchUp_waits_for_the_update_in_progress()
        {
            using var su = new SketchUp();
            LoadModel(su, "");
            var selection = SceneLoader.Get<Selection>();
            su.Send(new { cmd = "selection", id_list = new[] { GROUP }, v = new double[] { 10, 0, 0, 10, 0, 0 } });
            Until(() => selection.currently_selected.Count == 1);
            // A group id in the selection comes back as a SelectGroup on that group's geometry.
            var group = Assert.IsType<Selection.SelectGroup>(selection.currently_selected.Single());
            Assert.Equal(GROUP, group.ggeom.gdef.group_id);

            // A start_update with no following updatecomplete leaves the model updating; the empty
            // selection sent meanwhile is held back until updatecomplete arrives.
            su.Send(new { cmd = "start_update", transform = IDENTITY, id_list = new int[0], v = new double[0], history = new string[0] });
            su.Send(new { cmd = "selection", id_list = new int[0], v = new double[0] });
            Frames(20);
            Assert.Single(selection.currently_selected);       // not while the model is updating
            su.Send(new { cmd = "updatecomplete" });
            Until(() => selection.currently_selected.Count == 0);
        }

        [Fact]
        public void ExecuteOp_sends_the_operations_and_a_feedback_then_cancelwait_clears_the_blink()
        {
            using (var su = new SketchUp())
            {
                var model = LoadModel(su, "");
                var wait = SceneLoader.Get<WaitAnimation>();
                // Each operation sends its own cmd and then a "feedback" message whose id is what
                // cancelwait takes. Wait drops any other messages, so the two are awaited in that
                // order.
                int Edit(string cmd)
                {
                    ExecuteOp.ExecuteOperations(new List<object> { new KSimpleCommand(cmd) });
                    Assert.Equal(cmd, su.Wait(cmd).GetProperty("cmd").GetString());
                    return su.Wait("feedback").GetProperty("id").GetInt32();
                }
                int first = Edit("edit_hide"), second = Edit("edit_delete");
                // There is one blinking ExecuteOp per pending operation, placed under the model.
                var blinks = model.GetComponentsInChildren<ExecuteOp>(true);
                Assert.Equal(2, blinks.Length);
                Assert.True(wait.gameObject.activeSelf);

                su.Send(new { cmd = "cancelwait", id = first });
                // cancelwait removes only the blink that belongs to its id.
                Until(() => !blinks[0]);
                Assert.True(blinks[1]);
                Frames(2);
                Assert.True(wait.gameObject.activeSelf);        // still waiting for the second
                su.Send(new { cmd = "cancelwait", id = second });
                Until(() => !blinks[1] && !wait.gameObject.activeSelf);
            }
            Frames(10);
            // no SketchUp: nothing sent, the controller says so
            ExecuteOp.ExecuteOperations(new List<object> { new KSimpleCommand("edit_hide") });
            Frames(2);
            Assert.Contains("No\nEdits", ControllerTexts());
            Assert.Empty(SceneLoader.Get<Model>().GetComponentsInChildren<ExecuteOp>(true));
        }

        [Fact]
        public void Model_filename_save_answers_saved_disabled_and_confirm()
        {
            using var su = new SketchUp();
            var model = LoadModel(su, "");
            // The id picks the answer: 1 reports that the save happened, so the filename is taken
            // and "saved" is shown; -2 shows an error box; -1 asks the user to confirm saving
            // under the given name.
            su.Send(new { cmd = "model_filename_save", id = 1, name = "house.skp" });
            Until(() => model.filename == "house.skp");
            Frames(2);
            Assert.Contains("saved", ControllerTexts());

            su.Send(new { cmd = "model_filename_save", id = -2, name = "house.skp" });
            Until(() => PopupDialogsContainer.GetDialog<MessageBoxDialog>() != null);
            var box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.Equal(("Error", "File saving is disabled in SketchUp"), (box.titleText.text, box.contentText.text));
            Click(box, "OK");

            su.Send(new { cmd = "model_filename_save", id = -1, name = "C:\\models\\house.skp" });
            Until(() => PopupDialogsContainer.GetDialog<MessageBoxDialog>() is MessageBoxDialog b && b.titleText.text == "Save model...");
            box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.Equal("This model will be saved in the file\nC:\\models\\house.skp", box.contentText.text);
            // Confirming sends "save_model" back with the full path.
            Click(box, "OKCancel/OK");
            var save = su.Wait("save_model");
            Assert.Equal("C:\\models\\house.skp", save.GetProperty("name").GetString());
        }

        [Fact]
        public void Text_on_controller_and_the_extension_version_check_show_messages()
        {
            using var su = new SketchUp();
            LoadModel(su, "");          // "clearmodel" gives the extension's version: 150100
            var conn = SceneLoader.Get<NetworkConn>();
            su.Send(new { cmd = "text_on_controller", name = "Hello\nthere" });
            Until(() => ControllerTexts().Contains("Hello\nthere"));

            // The check passes at the version that "clearmodel" gave; one version above it is
            // refused.
            Assert.True(conn.CheckRubyVersion(150100));
            // A single name goes to the controller as text; two names open a message box, title
            // first, then content.
            su.Send(new { cmd = "text_on_controller", names = new[] { "Note", "From SketchUp" } });
            Until(() => PopupDialogsContainer.GetDialog<MessageBoxDialog>() != null);
            var box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.Equal(("Note", "From SketchUp"), (box.titleText.text, box.contentText.text));
            Assert.False(conn.CheckRubyVersion(150101));        // queued behind the open box
            Click(box, "OK");
            Until(() => PopupDialogsContainer.GetDialog<MessageBoxDialog>() is MessageBoxDialog b && b.titleText.text == "Error");
            box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.Equal("This command cannot be completed because the 'VR Sketch' extension inside SketchUp is too old.", box.contentText.text);
            Click(box, "OK");
            Until(() => PopupDialogsContainer.GetDialog<MessageBoxDialog>() == null);
        }

        [Fact]
        public void Shadow_info_sets_the_linear_fog_from_inches()
        {
            using var su = new SketchUp();
            var model = SceneLoader.Get<Model>();
            // The first entry of transform turns the fog on here and, being 0 further below, off.
            // Next comes the colour as an integer with red in its low byte, so 0x0080FF is red
            // 255, green 128, blue 0. Last come the start and stop distances in inches: 100 and
            // 1000 become 2.54 and 25.4 m.
            su.Send(new { cmd = "shadow_info", v = new double[] { 0, 0, 1 }, transform = new double[] { 3, 0x0080FF, 100, 1000 } });
            Until(() => model.linear_fog_info != null);
            Assert.Equal(new Color(1, 128 / 255f, 0), model.linear_fog_info.color);
            Assert.Equal(2.54f, model.linear_fog_info.start_distance, 4);
            Assert.Equal(25.4f, model.linear_fog_info.stop_distance, 4);

            su.Send(new { cmd = "shadow_info", v = new double[] { 0, 0, 1 }, transform = new double[] { 0 } });
            Until(() => model.linear_fog_info == null);
        }

        [Fact]
        public void Once_loaded_the_head_and_controllers_stream_to_SketchUp_in_its_units()
        {
            using var su = new SketchUp();
            var model = LoadModel(su, "");
            // m is a run of 17-number records, each a tag followed by a 4x4 matrix; the record
            // tagged 0, the head, comes first.
            var m = su.Wait("position").GetProperty("m").EnumerateArray().Select(e => e.GetDouble()).ToArray();
            Assert.Equal(0, m.Length % 17);
            var tags = Enumerable.Range(0, m.Length / 17).Select(k => (int)m[17 * k]).ToArray();
            Assert.Equal(0, tags[0]);
            Assert.Equal(2, tags.Count(t => t == 4));       // two Touch controllers

            Vector3 head = model.transform.InverseTransformPoint(BaroqueUI.Baroque.GetHeadTransform().position);
            // The head's translation sits at m[13] to m[15] (matrix entries 12 to 14), in inches
            // and Z-up order, so y and z are swapped back before comparing in the model's space.
            Near(new Vector3((float)m[13], (float)m[15], (float)m[14]) * 0.0254f, head);
        }

        [Fact]
        public void A_recorded_vr_video_replays_the_headset_as_a_ghost_at_the_recorded_pace()
        {
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "vrsketch-test-" + Guid.NewGuid() + ".vrvideo");
            using var su = new SketchUp();
            var conn = SceneLoader.Get<NetworkConn>();
            Transform head = BaroqueUI.Baroque.GetHeadTransform();
            Vector3 head_position = head.position;
            try
            {
                var model = LoadModel(su, "");
                Vector3 A = head_position + new Vector3(0.3f, 0, 0), B = head_position + new Vector3(0, 0, 0.6f);
                su.Send(new { cmd = "record_vr_video", name = file });
                // Recording starts out paused, its state alternating between two blink values;
                // UnpauseVideoRecording starts the actual recording.
                Until(() => conn.IsRecordingOrPlayingVideo() == NetworkConn.RecordOrPlay.RecordPausedBlink1 ||
                            conn.IsRecordingOrPlayingVideo() == NetworkConn.RecordOrPlay.RecordPausedBlink2);
                conn.UnpauseVideoRecording();        // the popup menu's "record"
                Assert.Equal(NetworkConn.RecordOrPlay.Record, conn.IsRecordingOrPlayingVideo());
                head.position = A;
                Frames(30);
                // The ghost is later compared in the model's space, so the recorded positions are
                // converted into it.
                Vector3 a = model.transform.InverseTransformPoint(A);
                head.position = B;
                Frames(30);
                Vector3 b = model.transform.InverseTransformPoint(B);
                conn.StopVideo();
                head.position = head_position;

                su.Send(new { cmd = "play_vr_video", name = file });
                Transform ghosts = null;
                // Playback creates a "Ghosts" object under the model that holds
                // O_HeadSetAndController ghosts; the first one starts at A.
                Until(() => (ghosts = model.transform.Find("Ghosts")) != null && ghosts.GetComponentsInChildren<O_HeadSetAndController>().Length > 0);
                Transform ghost = ghosts.GetComponentsInChildren<O_HeadSetAndController>()[0].transform;
                Near(a, ghost.localPosition);
                Assert.Equal(NetworkConn.RecordOrPlay.Play, conn.IsRecordingOrPlayingVideo());
                Frames(20);
                Near(a, ghost.localPosition);     // not yet: half a second later
                // DonePlaying is reached within 60 more frames, with the ghost at B, the last
                // recorded position.
                Until(() => conn.IsRecordingOrPlayingVideo() == NetworkConn.RecordOrPlay.DonePlaying, 60);
                Near(b, ghost.localPosition);

                conn.StopVideo();
                Assert.Equal(NetworkConn.RecordOrPlay.None, conn.IsRecordingOrPlayingVideo());
                Frames(2);
                // Stopping returns the state to None, and the ghosts are gone two frames later.
                Assert.Null(model.transform.Find("Ghosts"));
            }
            finally
            {
                // Runs even when an assert fails, so the head position, the playback and the
                // temporary file do not carry over into later tests.
                conn.StopVideo();
                head.position = head_position;
                System.IO.File.Delete(file);
            }
        }

        // the lesson's stand, while it shows
        static VRSketchTutorial.TutorialStand Stand() => UnityEngine.Object.FindObjectOfType<VRSketchTutorial.TutorialStand>();

        [Fact]
        public void A_tutorial_video_that_is_not_a_video_is_refused_once_and_a_good_one_replays_again_and_again()
        {
            using var su = new SketchUp();
            var lessons = SceneLoader.Get<NetworkConn>().lessonManager;
            // LessonManager1's private video field is read by reflection to see when a replay
            // creates a new video object.
            var video = typeof(LessonManager1).GetField("video", BindingFlags.Instance | BindingFlags.NonPublic);
            var errors = new ConcurrentQueue<string>();
            Application.LogCallback log = (message, stack, type) => { if (type == LogType.Exception) errors.Enqueue(message); };
            Application.logMessageReceived += log;
            try
            {
                LoadModel(su, true, "");
                // The raw bytes after the JSON are the video's content.
                su.Send(new { cmd = "start_tutorial_video" }, Encoding.ASCII.GetBytes("not a VR Sketch video, only text"));
                Until(() => !errors.IsEmpty);
                Frames(150);                                               // past the 2 s pause before a replay
                // Exactly one exception is logged even after 150 more frames, so the bad data is
                // not retried, and the lesson stand stays up.
                Assert.Equal(new[] { "IOException: Not a VRSketch video file: tutorial video" }, errors);
                Assert.NotNull(Stand());

                // A video with only a header and no frames: each replay creates a new video
                // object, so seeing the field change twice shows two replays.
                su.Send(new { cmd = "start_tutorial_video" }, Encoding.ASCII.GetBytes("VR-1.0v\n"));     // a video without frames
                Until(() => video.GetValue(lessons) != null);
                for (int replay = 0; replay < 2; replay++)
                {
                    var playing = video.GetValue(lessons);
                    Until(() => video.GetValue(lessons) != playing, 150);
                }
                Assert.Single(errors);
            }
            finally
            {
                Application.logMessageReceived -= log;
                lessons.StopTutorial();
            }
        }

        [Fact]
        public void A_tutorial_model_shows_the_lesson_walks_not_with_the_stick_and_a_teleport_hides_the_lesson()
        {
            using var su = new SketchUp();
            var rig = UnityEngine.Object.FindObjectOfType<OVRCameraRig>();
            var right = BaroqueUI.Baroque.GetControllers()[1];
            var tsel = SceneLoader.Get<ToolSelectionUI>();
            var tool = tsel.GetGrayTool(right);
            var movement = typeof(SettingsOptions).GetField("option_continuous_movement", BindingFlags.Static | BindingFlags.NonPublic);
            var movement_before = movement.GetValue(null);
            movement.SetValue(null, null);                                 // not chosen yet, as at the start
            try
            {
                var model = LoadModel(su, true, "");
                su.Send(new { cmd = "teleport", v = new double[] { 20, 0, 60, 0, 1, 0, 0, 1 } });    // over the triangle
                Until(() => TableauChanger.currentTableau == TableauChanger.Tableau.Outside);
                Frames(30);
                su.Send(new { cmd = "start_tutorial", id = 0 });
                Until(() => Stand() != null);
                tsel.ChangeSelectedTool(right, ToolBase.FindTool<T_Teleport>().GetComponent<GrayTool>());
                // The right hand is placed in front of the rig and tilted 60 degrees about x, so
                // the teleport arc can land on the ground.
                rig.rightHandAnchor.SetPositionAndRotation(new Vector3(0.2f, 1.2f, 0.3f), Quaternion.Euler(60, 0, 0));
                Frames(30);

                Vector3 position = model.transform.position;
                OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch, new Vector2(0, 1));
                Frames(30);
                OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch, Vector2.zero);
                Assert.Equal(position, model.transform.position);          // no continuous movement in a tutorial

                // Pressing the trigger with the teleport tool shows the arc; releasing it
                // teleports, which moves the model and removes the lesson stand.
                OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch, true);
                Until(() => SceneLoader.Get<Teleporter>().GetCurrentOverlay() != null, 1000);    // the arc lands on the ground ahead
                OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch, false);
                Until(() => Stand() == null);
                Assert.NotEqual(position, model.transform.position);
            }
            finally
            {
                // Input, tool, movement option and tutorial are put back, since all later tests
                // share the scene.
                OVRInput.Reset();
                tsel.ToolCancel();
                tsel.ChangeSelectedTool(right, tool);
                movement.SetValue(null, movement_before);
                SceneLoader.Get<NetworkConn>().lessonManager.StopTutorial();
            }
        }

        [Fact]
        public void Group_frames_box_the_groups_of_the_open_level_until_the_next_model()
        {
            using var su = new SketchUp();
            var model = LoadModel(su, "");
            // As the asserts show for a model with one group and no component, overlays[0] boxes
            // groups and overlays[1] boxes components.
            var frames = SceneLoader.Get<StaticGroupFrames>();
            var overlays = frames.GetComponents<O_InstancedBoxEdges>();
            model.frameAroundGroups = true;            // as the eraser's menu toggles it
            frames.UpdateGroupFrames();

            Assert.True(overlays[0].enabled);          // a group, not a component
            Assert.False(overlays[1].enabled);
            // There is one group instance. Its first point, (20, 10, 10) × 0.0254, is the centre
            // of the 0–20 inch box, (10, 10, 10), plus 10 along x; the y–z swap changes nothing
            // here because y and z are both 10.
            Assert.Equal(1, overlays[0].InstanceCount);
            // the definition's 20 inch cube, moved by the group's 10 inches along SketchUp's x
            Near(new Vector3(20, 10, 10) * 0.0254f, overlays[0].points[0]);

            LoadModel(su, "");                         // a new model turns them off
            Assert.False(model.frameAroundGroups);
            Assert.False(overlays[0].enabled);
            Assert.Equal(0, overlays[0].InstanceCount);
        }

        [Fact]
        public void The_text_of_a_component_instanced_twice_has_a_label_at_each_instance_until_the_next_model()
        {
            using var su = new SketchUp();
            LoadModel(su, "");
            // a second instance of the definition, 100 inches further, and a text in the definition
            var translation = (double[])IDENTITY.Clone();
            translation[12] = 100;
            su.Send(new { cmd = "start_update", transform = IDENTITY, id_list = new[] { 0, GROUP_CDEF }, v = new double[0], history = new string[0] });
            // A second instance record of the same definition, 100 inches along x; the update then
            // resends the whole top level with it appended.
            var second = Entity(3, GROUP + 1, new double[] { GROUP_CDEF, -1 }.Concat(translation).ToArray());
            su.Send(new { cmd = "setentities", id = 0 }, TopLevel().Concat(second.SelectMany(BitConverter.GetBytes)).ToArray());
            su.Send(new { cmd = "setentities", id = GROUP_CDEF, transform = new double[] { 0, 0, 0, 20, 20, 20 } },
                    Entity(5, 300, 5, 5, 5, 5, 5, 5, 2, 'H', 'i').SelectMany(BitConverter.GetBytes).ToArray());
            // updatecomplete ends the update begun above, after the definition is resent with a
            // text record.
            su.Send(new { cmd = "updatecomplete" });
            var notes = SceneLoader.Get<TextNotes>();
            // The single text in the definition yields one label per instance.
            Until(() => UnityEngine.Object.FindObjectsOfType<TextNoteDisplay>().Length == 2);
            var labels = UnityEngine.Object.FindObjectsOfType<TextNoteDisplay>();
            // The instances sit at 10 and 100 inches along x, so their labels are 90 inches, 2.286
            // m, apart.
            Assert.Equal(90 * 0.0254, Math.Abs(labels[0].d_textpivot.x - labels[1].d_textpivot.x), 6);
            Assert.All(labels, d => Assert.Equal(notes.labelScale, d.transform.lossyScale.y, 6));     // both placed

            LoadModel(su, "");
            Until(() => UnityEngine.Object.FindObjectsOfType<TextNoteDisplay>().Length == 0);
        }

        [Fact]
        public void The_headset_answers_the_desktop_discovery_datagram_on_the_same_port()
        {
            SceneFixture.EnsureStarted();
            // A UDP socket bound to a free local port; the 5 s receive timeout makes a missing
            // answer fail with an exception instead of blocking.
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 5000;
            var target = new IPEndPoint(IPAddress.Loopback, 17352);
            udp.Send(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 8, target);                  // not the primer: no answer
            // Only this 9-byte datagram gets an answer; the reply's first 8 bytes are compared
            // exactly as given.
            udp.Send(new byte[] { 0x7b, 0xfc, 0xb2, 0xeb, 0x1e, 0x6e, 0xbb, 0x53, 9 }, 9, target);
            var from = new IPEndPoint(IPAddress.Any, 0);
            byte[] reply = udp.Receive(ref from);
            Assert.Equal(new byte[] { 0x6a, 0x68, 0x6c, 0xcc, 0x5e, 0xbd, 0xaa, 0xd6 }, reply.Take(8));
            // The answer comes from the program's own port, and nothing else is waiting
            // afterwards, so the first datagram really got no reply.
            Assert.Equal(17352, from.Port);
            Assert.Equal(0, udp.Available);
        }
    }
}
