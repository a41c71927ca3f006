/*
 * Plays SketchUp's end of the port 17352 connection. The SketchUpWithModel fixture connects, sends
 * a model and keeps every message the app sends, while the tests move the rig's hand anchors
 * through the static right_pos and left_pos and press buttons on the Touch controllers. Every
 * frame goes through Frame, which places the anchors before PlayerLoop.RunFrame. Each test wraps
 * its work in RightTool or try/finally so that the tool, hands, inputs and model transform are put
 * back for the next test. LinesSent turns edit_add_edge messages into line lengths in metres.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using BaroqueUI;
using UnityEngine;
using VRSketch4;
using Xunit;

namespace VRSketch4.Tests
{
    // The tool framework as the user drives it: a (empty) model sent by SketchUp over the started scene's
    // port 17352 starts the tools (NetworkConn.ModelIsNowLoaded -> ToolSelectionUI.StartupActivate), then
    // the hands move the rig's anchors and press the Touch buttons (OVRInput) between frames.
    public class ToolFrameworkJobsTests : IClassFixture<ToolFrameworkJobsTests.SketchUpWithModel>
    {
        // SketchUp's end: sends an empty model as the extension does, keeps what the app sends
        public sealed class SketchUpWithModel : IDisposable
        {
            TcpClient client;
            NetworkStream stream;
            Thread reader;
            /// <summary>
            /// The reader thread fills this queue while the test thread reads and drains it, which
            /// is why it is a ConcurrentQueue.
            /// </summary>
            public readonly ConcurrentQueue<JsonElement> received = new ConcurrentQueue<JsonElement>();
            /// <summary>
            /// Snapshots taken in the constructor before any model is sent, so that Dispose can put
            /// back the geometry, the tools' activation and the model transform.
            /// </summary>
            readonly Geometry geometry_before;
            readonly bool tools_before;
            readonly (Vector3, Quaternion, Vector3) model_before;

            public SketchUpWithModel()
            {
                SceneFixture.EnsureStarted();
                OVRInput.Reset();
                var m = SceneLoader.Get<Model>();
                geometry_before = m.geometry;
                tools_before = SceneLoader.Get<ToolSelectionUI>().tools_activated;
                model_before = (m.transform.localPosition, m.transform.localRotation, m.transform.localScale);
                Connect();
            }

            // NetworkConn takes one waiting connection a frame and drops the previous one: connections that
            // other tests left in the listening queue may come after this one, so wait until the app keeps it
            public void Connect()
            {
                // Up to 5 attempts. Each one closes the previous client and waits for its reader,
                // clears the queue so only this connection's messages count, connects, waits up to
                // 300 rounds for a my_window message, then sends the model.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    client?.Close();
                    reader?.Join(5000);
                    received.Clear();
                    client = new TcpClient();
                    client.Connect(IPAddress.Loopback, 17352);
                    stream = client.GetStream();
                    reader = new Thread(Read) { IsBackground = true };
                    reader.Start();
                    for (int i = 0; i < 300 && !received.Any(o => o.GetProperty("cmd").GetString() == "my_window"); i++)
                    {
                        Thread.Sleep(2);
                        Frame();
                    }
                    bool loaded;
                    try { loaded = SendModel(); }
                    catch (System.IO.IOException) { continue; }
                    Frames(30);
                    // A reader still alive 30 frames later shows that the app kept this
                    // connection.
                    if (loaded && reader.IsAlive)         // not dropped for a later connection
                        break;
                }
                Assert.True(reader.IsAlive, "the tools did not start with the model");
                ResetModelTransform();
            }

            /// <summary>
            /// Sends the model messages in order, then waits up to 600 rounds of 5 ms and a frame
            /// for Ready. It stops early if the reader ends because the connection was dropped, and
            /// returns false if the model did not load in time.
            /// </summary>
            bool SendModel()
            {
                // Ready compares against this reference: a different geometry object shows that
                // the model was loaded again.
                var old_geometry = SceneLoader.Get<Model>().geometry;
                var identity = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                Send(new { cmd = "clearmodel", transform = new double[] { 0, 0, 0, 40, 40, 40 }, v = new double[] { 1, 0, 24 }, id = 150100 });
                Send(new { cmd = "materials", names = new string[0], transform = identity });
                Send(new { cmd = "start_update", transform = identity, id_list = new[] { 0 }, v = new double[0], history = new string[0], undone_ops = 0 });
                Send(new { cmd = "setentities", id = 0, name = "model", transform = new double[] { 0, 0, 0, 40, 40, 40 }, v = new double[] { 0 } });
                Send(new { cmd = "modelcomplete", v = new double[] { 0 } });
                Send(new { cmd = "texturescomplete", names = new string[0] });
                Send(new { cmd = "setconfig", name = "allowed_actions", v = Enumerable.Repeat(1.0, 12).ToArray() });
                var tsel = SceneLoader.Get<ToolSelectionUI>();
                // All three must hold: new geometry, tools activated, and a tool box able to show
                // its menu.
                bool Ready() => SceneLoader.Get<Model>().geometry != old_geometry && tsel.tools_activated && tsel.CanShowMenuNow();
                for (int i = 0; i < 600 && !Ready() && reader.IsAlive; i++)
                {
                    Thread.Sleep(5);
                    Frame();
                }
                return Ready();
            }

            // the model at the origin, level and at scale 1 (one metre of the hand is one metre of the model),
            // once the moves in progress are done
            public void ResetModelTransform()
            {
                // The 60 frames let moves already under way finish before the transform is
                // overwritten.
                Frames(60);
                var t = SceneLoader.Get<Model>().transform;
                (t.localPosition, t.localRotation, t.localScale) = (Vector3.zero, Quaternion.identity, Vector3.one);
                ToolBase.ChangedTopLevelScalePositionRotation(false, false);
                Frames(1);
            }

            public void Disconnect()
            {
                // Closing the client ends the reader's blocking read; the catch in Read absorbs
                // the resulting exception.
                client.Close();
                reader.Join(5000);
                // Waits up to 500 rounds of 2 ms and a frame for NetworkConn to stop reporting a
                // connection for edits.
                for (int i = 0; i < 500 && SceneLoader.Get<NetworkConn>().IsConnectedForEdits(); i++)
                {
                    Thread.Sleep(2);
                    Frame();        // NetworkConn: "disconnected", once its thread sees the socket closed
                }
            }

            public void Send(object o)
            {
                // Each message is a 4-byte little-endian length followed by the UTF-8 JSON. For
                // example, a 30-byte body goes out as 1E 00 00 00 followed by the 30 bytes.
                byte[] json = JsonSerializer.SerializeToUtf8Bytes(o);
                var head = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(head, json.Length);
                // Both the test thread and the reader thread (which answers feedback with
                // cancelwait) write here; the lock keeps their frames from interleaving.
                lock (stream)
                    stream.Write(head.Concat(json).ToArray());
            }

            void Read()
            {
                try
                {
                    var s = stream;
                    var head = new byte[4];
                    // Reads length-prefixed messages until the stream ends. A message with a
                    // rawlength property is followed by that many raw bytes, which are read and
                    // discarded so that the next header lines up.
                    while (ReadFully(s, head))
                    {
                        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(head)];
                        if (!ReadFully(s, body))
                            return;
                        // Clone gives an element that no longer depends on the parsed document, so
                        // it can stay in the queue.
                        var o = JsonDocument.Parse(body).RootElement.Clone();
                        if (o.TryGetProperty("rawlength", out var n) && !ReadFully(s, new byte[n.GetInt32()]))
                            return;
                        // Each feedback is answered with cancelwait carrying the same id before
                        // the message is queued.
                        if (o.GetProperty("cmd").GetString() == "feedback")      // the end of a list of operations
                            Send(new { cmd = "cancelwait", id = o.GetProperty("id").GetInt32() });
                        received.Enqueue(o);
                    }
                }
                catch (Exception) { }      // closed at the end
            }

            static bool ReadFully(NetworkStream s, byte[] b)
            {
                // Read can return fewer bytes than asked for, so the loop continues until b is
                // full. A return of 0 or less (end of stream) gives false.
                for (int pos = 0, k; pos < b.Length; pos += k)
                    if ((k = s.Read(b, pos, b.Length - pos)) <= 0)
                        return false;
                return true;
            }

            public void Dispose()
            {
                // The order matters: disconnect first, then deactivate the tools only if they were
                // off before. The loaded geometry is dropped only if there was none before, by
                // shutting down its background thread and clearing the property through
                // reflection. Finally the transform is restored and all inputs are released.
                var tsel = SceneLoader.Get<ToolSelectionUI>();
                Disconnect();
                if (!tools_before)
                    tsel.StartupDeactivate();
                var model = SceneLoader.Get<Model>();
                if (geometry_before == null)
                {
                    model.geometry?.bkgnd_thread.RShutdown();
                    typeof(Model).GetProperty("geometry").SetValue(model, null);
                }
                (model.transform.localPosition, model.transform.localRotation, model.transform.localScale) = model_before;
                OVRInput.Reset();
            }
        }

        readonly SketchUpWithModel sketchup;
        public ToolFrameworkJobsTests(SketchUpWithModel sketchup)
        {
            this.sketchup = sketchup;
            // Each test starts with no button pressed and no stick moved.
            OVRInput.Reset();
        }

        /// <summary>
        /// Frame places the hands here on every frame. Tests move a hand by changing these values,
        /// and RightTool's restore puts them back to these starting values.
        /// </summary>
        static Vector3 right_pos = new Vector3(0.2f, 1.2f, 0.3f), left_pos = new Vector3(-0.2f, 1.2f, 0.3f);

        // a frame, the device's tracking putting the anchors first (as the example does)
        static void Frame()
        {
            // The head is put at 1.6 m and the hands at left_pos and right_pos before every
            // RunFrame, so a change to right_pos is seen on the next frame.
            var rig = UnityEngine.Object.FindObjectOfType<OVRCameraRig>();
            rig.centerEyeAnchor.SetPositionAndRotation(new Vector3(0, 1.6f, 0), Quaternion.identity);
            rig.leftHandAnchor.SetPositionAndRotation(left_pos, Quaternion.identity);
            rig.rightHandAnchor.SetPositionAndRotation(right_pos, Quaternion.identity);
            PlayerLoop.RunFrame();
        }

        static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        /// <summary>
        /// Left is index 0 and Right is index 1; Single throws unless exactly one controller
        /// matches.
        /// </summary>
        static Controller Left => Baroque.GetControllers().Single(c => c.index == 0);
        static Controller Right => Baroque.GetControllers().Single(c => c.index == 1);

        static void Press(OVRInput.Button b, bool pressed, int frames = 2)
        {
            // Acts on the right controller only, then runs frames (2 by default) so that the tools
            // see the change.
            OVRInput.SetButton(b, OVRInput.Controller.RTouch, pressed);
            Frames(frames);
        }

        static ToolSelectionUI Toolbox => SceneLoader.Get<ToolSelectionUI>();
        static GrayTool Icon(string name) => Toolbox.GetComponentsInChildren<GrayTool>(true).First(g => g.toolName == name);

        /// <summary>
        /// Holds the names of the icons shown while PickTool last held A, for tests to check after
        /// it returns.
        /// </summary>
        static string[] icons_shown;

        // the tool box on A: the hand moves to an icon, the release takes it; returns the name shown while pointing
        static string PickTool(params Vector3[] moves)
        {
            // Holds A for 3 frames, moves the hand through each offset from start one frame at a
            // time, and reads the hint while A is still down. It then releases A and brings the
            // hand back. The result is null when textHint is inactive.
            var start = right_pos;
            Press(OVRInput.Button.One, true, 3);
            foreach (var m in moves) { right_pos = start + m; Frame(); }
            string pointed = Toolbox.textHint.activeSelf ? Toolbox.textHint.GetComponentInChildren<UnityEngine.UI.Text>().text : null;
            // Without includeInactive, only the icons currently shown are listed.
            icons_shown = Toolbox.GetComponentsInChildren<GrayTool>().Select(g => g.toolName).ToArray();
            Press(OVRInput.Button.One, false, 3);
            right_pos = start;
            Frame();
            return pointed;
        }

        static void Click()
        {
            // One frame down and one frame up, with the hand still, so the press counts as a click
            // rather than a drag.
            Press(OVRInput.Button.PrimaryIndexTrigger, true, 1);
            Press(OVRInput.Button.PrimaryIndexTrigger, false, 1);
        }

        // the lengths (m) of the lines that the app sent to SketchUp since the last call, waiting for 'expected' of them
        List<double> LinesSent(int expected = 0)
        {
            var lengths = new List<double>();
            // With expected > 0, polls up to 200 times at 10 ms until that many lines have
            // arrived. With 0, polls 5 times and stops at the first line, which drains the queue
            // or checks that nothing arrives. Other messages are dequeued and dropped.
            for (int i = 0; i < (expected > 0 ? 200 : 5) && lengths.Count < Math.Max(expected, 1); i++)
            {
                Thread.Sleep(10);
                while (sketchup.received.TryDequeue(out var o))
                    if (o.GetProperty("cmd").GetString() == "edit_add_edge")
                    {
                        double[] v1 = o.GetProperty("v1").Deserialize<double[]>(), v2 = o.GetProperty("v2").Deserialize<double[]>();
                        // Coordinates are in inches: the distance is scaled by 0.0254 and rounded
                        // to 4 places, so v1 (0,0,0) and v2 (11.811,0,0) give 0.3.
                        lengths.Add(Math.Round(Math.Sqrt(v1.Zip(v2, (a, b) => (a - b) * (a - b)).Sum()) * 0.0254, 4));
                    }
            }
            return lengths;
        }

        // the right hand's tool switched from code (ChangeSelectedTool), put back at the end
        IDisposable RightTool(string name)
        {
            // The hand's previous tool is kept so that the restore can give it back.
            var before = Toolbox.GetGrayTool(Right);
            Toolbox.ChangeSelectedTool(Right, Icon(name));
            Frames(2);
            // Drains lines already queued so that the test counts only its own.
            LinesSent();
            return new Restore(() =>
            {
                // Runs on exit even after a failed assertion: it closes a temporary dialog,
                // cancels the tool in use, gives back the previous tool, puts the hands at their
                // starting places, releases every input and runs 2 frames.
                VRSketch4.Dialog.PopupDialog.CloseExistingTemporaryDialog();
                Toolbox.ToolCancel();
                Toolbox.ChangeSelectedTool(Right, before);
                right_pos = new Vector3(0.2f, 1.2f, 0.3f);
                left_pos = new Vector3(-0.2f, 1.2f, 0.3f);
                OVRInput.Reset();
                Frames(2);
            });
        }

        /// <summary>
        /// Wraps an action as IDisposable so that a using block runs it on exit.
        /// </summary>
        internal sealed class Restore : IDisposable
        {
            readonly Action undo;
            public Restore(Action undo) { this.undo = undo; }
            public void Dispose() => undo();
        }

        [Fact]
        public void Tool_box_on_A_shows_the_icon_pointed_at_and_the_release_takes_it()
        {
            // Recorded to check that picking with the right hand leaves the left hand's tool
            // unchanged.
            string left_tool = Toolbox.GetGrayTool(Left).toolName;
            using (RightTool("Teleport"))
            {
                Assert.Equal("teleport", Right.hints[0]);
                Assert.Equal("menu", Right.hints[4]);
                // as example/toolbox.txt: up 7 cm and right 3 cm from the controller
                Assert.Empty(Toolbox.GetComponentsInChildren<GrayTool>());          // closed: no icon shown
                // The last offset lands on the Pencil icon, so its name is the hint returned, and
                // the release hands the Pencil to the right hand.
                Assert.Equal("Pencil", PickTool(new Vector3(0, 0.03f, 0), new Vector3(0, 0.07f, 0), new Vector3(0.03f, 0.07f, 0)));
                Assert.Contains("Teleport", icons_shown);
                Assert.DoesNotContain("Pencil", icons_shown);                      // pointed at: the hand holds it instead
                Assert.Empty(Toolbox.GetComponentsInChildren<GrayTool>());
                Assert.Equal("Pencil", Toolbox.GetGrayTool(Right).toolName);
                Assert.Equal("line", Right.hints[0]);
                Assert.Equal(left_tool, Toolbox.GetGrayTool(Left).toolName);      // the other hand keeps its tool
                Assert.Null(PickTool());                                  // released far from every icon: the tool stays
                Assert.Equal("Pencil", Toolbox.GetGrayTool(Right).toolName);
                Assert.False(Toolbox.textHint.activeSelf);
            }
        }

        [Fact]
        public void Pencil_click_click_sends_the_line_then_follows_on_and_A_cancels()
        {
            using (RightTool("Pencil"))
            {
                // The first click starts a line at the hand. The second click, 0.3 m to the right,
                // ends it and sends one 0.3 m edge.
                Click();
                Assert.Equal("Pencil", ToolBase.GetCurrentlyUsedTool().name);     // click mode: the tool follows the hand
                Assert.Same(Right, ToolBase.GetControllerUsingTool());
                Assert.Same(ToolBase.GetCurrentlyUsedTool(), ToolBase.GetToolBaseForController(Left));     // the tool in use first
                right_pos += new Vector3(0.3f, 0, 0);
                Frames(3);
                Assert.Empty(LinesSent());
                Click();
                Assert.Equal(new[] { 0.3 }, LinesSent(1));
                Assert.NotNull(ToolBase.GetCurrentlyUsedTool());                     // the next line starts at the end
                // After the cancel, no tool is in use, the Pencil stays selected and nothing more
                // is sent.
                Press(OVRInput.Button.One, true);                                   // A: cancel
                Press(OVRInput.Button.One, false);
                Assert.Null(ToolBase.GetCurrentlyUsedTool());
                Assert.Null(ToolBase.GetControllerUsingTool());
                Assert.Equal("Pencil", Toolbox.GetGrayTool(Right).toolName);
                Assert.Empty(LinesSent());
            }
        }

        [Fact]
        public void A_press_becomes_a_drag_after_5_cm_or_after_0_7_s()
        {
            using (RightTool("Pencil"))
            {
                // Three presses, each followed by a cancel. Moving 20 cm in 3 frames is a drag
                // that sends 0.2 m on release. Holding 50 frames, past 0.7 s, then moving 4 cm is
                // also a drag. Holding 10 frames and moving 4 cm is under both limits, so it stays
                // a click and no line is sent.
                Press(OVRInput.Button.PrimaryIndexTrigger, true, 1);
                right_pos += new Vector3(0, 0, 0.2f);                      // moved 20 cm while pressed: a drag
                Frames(3);
                Press(OVRInput.Button.PrimaryIndexTrigger, false, 2);
                Assert.Equal(new[] { 0.2 }, LinesSent(1));
                // The cancel ends the follow-on line so that the next press starts fresh.
                Toolbox.ToolCancel();
                Frames(1);

                Press(OVRInput.Button.PrimaryIndexTrigger, true, 50);       // held 0.83 s, then moved only 4 cm
                right_pos += new Vector3(0, 0, 0.04f);
                Frames(3);
                Press(OVRInput.Button.PrimaryIndexTrigger, false, 2);
                Assert.Equal(new[] { 0.04 }, LinesSent(1));
                Toolbox.ToolCancel();
                Frames(1);

                Press(OVRInput.Button.PrimaryIndexTrigger, true, 10);       // 4 cm at once: still a click
                right_pos += new Vector3(0, 0, 0.04f);
                Frames(3);
                Press(OVRInput.Button.PrimaryIndexTrigger, false, 2);
                Assert.Empty(LinesSent());
                Assert.NotNull(ToolBase.GetCurrentlyUsedTool());
            }
        }

        /// <summary>
        /// Returns the texts of the open PopupMenu, inactive ones included, or an empty array when
        /// no menu is open.
        /// </summary>
        static string[] MenuTexts() =>
            UnityEngine.Object.FindObjectOfType<VRSketch4.Dialog.PopupMenu>()?.GetComponentsInChildren<UnityEngine.UI.Text>(true).Select(t => t.text).ToArray()
            ?? new string[0];

        [Fact]
        public void Lines_round_to_the_snap_step_that_SketchUp_sets()
        {
            var model = SceneLoader.Get<Model>();
            // This value is sent back in finally so that later tests keep the earlier snap
            // setting.
            double before = model.snap_scale;
            // Sends snap_scale, then runs up to 200 rounds of 5 ms and a frame until the model
            // reports the new value.
            void SnapScale(double v)
            {
                sketchup.Send(new { cmd = "setconfig", name = "snap_scale", v = new[] { v } });
                for (int i = 0; i < 200 && model.snap_scale != v; i++) { Thread.Sleep(5); Frame(); }
            }
            // Draws one line by click, move and click, cancels the follow-on line, brings the hand
            // back, and returns the single length sent.
            double Line(float length)
            {
                Click();
                right_pos += new Vector3(length, 0, 0);
                Frames(3);
                Click();
                Toolbox.ToolCancel();
                right_pos -= new Vector3(length, 0, 0);
                Frames(1);
                return LinesSent(1).Single();
            }
            using (RightTool("Pencil"))
                try
                {
                    SnapScale(0.0175);
                    // With 1 cm steps, 0.213 m rounds to 0.21. With 5 cm steps, 0.213 becomes 0.20
                    // and 0.238 becomes 0.25.
                    Assert.Equal(0.21, Line(0.213f));      // steps of 1 cm
                    SnapScale(0.07);
                    Assert.Equal(0.2, Line(0.213f));       // steps of 5 cm
                    Assert.Equal(0.25, Line(0.238f));
                }
                finally
                {
                    SnapScale(before);
                }
        }

        [Fact]
        public void Menu_button_B_opens_the_tool_menu_and_closes_it()
        {
            using (RightTool("Pencil"))
            {
                Press(OVRInput.Button.Two, true);
                Press(OVRInput.Button.Two, false);
                var menu = UnityEngine.Object.FindObjectOfType<VRSketch4.Dialog.PopupMenu>();
                Assert.NotNull(menu);
                Assert.Contains("set length...", MenuTexts());
                Press(OVRInput.Button.Two, true);                          // B again closes it
                Press(OVRInput.Button.Two, false);
                Assert.Null(UnityEngine.Object.FindObjectOfType<VRSketch4.Dialog.PopupMenu>());
            }
        }

        [Fact]
        public void Edit_tools_refuse_to_work_without_SketchUp()
        {
            using (RightTool("Pencil"))
                try
                {
                    // Once SketchUp's end is closed, the Pencil shows not connected and a click
                    // starts nothing.
                    sketchup.Disconnect();
                    Frames(2);
                    Assert.Equal("(not connected)", Right.hints[0]);
                    Click();
                    Assert.Null(ToolBase.GetCurrentlyUsedTool());
                    using (RightTool("Teleport"))                          // not an edit tool
                        Assert.Equal("teleport", Right.hints[0]);
                }
                finally
                {
                    // Reconnecting sends the model again, so the tests after this one still have
                    // SketchUp and active tools.
                    sketchup.Connect();
                }
        }

        [Fact]
        public void Suspended_controller_updates_leave_the_tool_alone_until_restored()
        {
            using (RightTool("Pencil"))
            {
                // While updates are suspended, a click reaches no tool. The returned object is
                // what RestoreControllersUpdate takes back.
                object saved = ToolBase.SuspendControllersUpdate();
                Assert.True(ToolBase.ControllersUpdateWasSuspended());
                Click();
                Assert.Null(ToolBase.GetCurrentlyUsedTool());
                ToolBase.RestoreControllersUpdate(saved);
                Assert.False(ToolBase.ControllersUpdateWasSuspended());
                Frames(1);                                                  // a press needs a release seen first
                Click();
                Assert.Equal("Pencil", ToolBase.GetCurrentlyUsedTool().name);
                Assert.Equal("Pencil", ToolBase.GetCurrentlyUsedTool().name);
            }
        }

        [Fact]
        public void Grip_moves_the_model_and_two_grips_scale_it()
        {
            var model = SceneLoader.Get<Model>().transform;
            var (pos, scale) = (model.localPosition, model.localScale);
            try
            {
                using (RightTool("Teleport"))
                {
                    // With the right grip held, moving the hand 0.1 m in x moves the model by the
                    // same 0.1 m.
                    Press(OVRInput.Button.PrimaryHandTrigger, true);
                    right_pos += new Vector3(0.1f, 0, 0);
                    Frames(3);
                    Assert.Equal(pos.x + 0.1f, model.localPosition.x, 3);
                    Assert.Equal(pos.y, model.localPosition.y, 3);

                    // With the left grip added, the hands are 0.3 - (-0.2) = 0.5 m apart, then 0.9
                    // m once the left hand is at -0.6. The scale grows by 0.9 / 0.5 = 1.8, equally
                    // on x and y.
                    OVRInput.SetButton(OVRInput.Button.PrimaryHandTrigger, OVRInput.Controller.LTouch, true);
                    Frames(2);
                    left_pos += new Vector3(-0.4f, 0, 0);                 // hands 0.5 m apart, then 0.9 m
                    Frames(3);
                    Assert.Equal(scale.x * 1.8f, model.localScale.x, 3);
                    Assert.Equal(model.localScale.x, model.localScale.y, 5);
                }
            }
            finally
            {
                // Runs even on failure, since the grips moved and scaled the model.
                sketchup.ResetModelTransform();
            }
        }

        [Fact]
        public void Joystick_with_the_teleport_tool_walks_towards_the_head_direction()
        {
            var model = SceneLoader.Get<Model>().transform;
            Vector3 start = model.position;
            try
            {
                using (RightTool("Teleport"))
                {
                    // The option is turned on before the stick is pushed forward for 30 frames;
                    // the model should move only along z.
                    VRSketch4.Dialog.SettingsOptions.SetContinuousMovementOption(true);
                    OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch, new Vector2(0, 1));
                    Frames(30);
                    OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch, Vector2.zero);
                    Frames(2);
                    Vector3 moved = model.position - start;
                    Assert.True(moved.z < -0.1f, "the world moves back as the user walks forward: " + moved.z);
                    Assert.Equal(0f, moved.x, 3);
                    Assert.Equal(0f, moved.y, 3);
                }
                using (RightTool("Pencil"))                                         // not with an edit tool
                {
                    start = model.position;
                    // The same push with the Pencil in hand leaves the model where it was.
                    OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch, new Vector2(0, 1));
                    Frames(10);
                    Assert.Equal(start, model.position);
                }
            }
            finally
            {
                sketchup.ResetModelTransform();
            }
        }

        [Fact]
        public void Distances_and_areas_show_in_the_length_format_that_SketchUp_sets()
        {
            // Distance2Text and Area2Text are non-public static methods reached through
            // reflection; D always passes true and false for the two flags.
            var text = typeof(ToolBase).GetMethod("Distance2Text", BindingFlags.NonPublic | BindingFlags.Static);
            var area = typeof(ToolBase).GetMethod("Area2Text", BindingFlags.NonPublic | BindingFlags.Static);
            string D(double d) => (string)text.Invoke(null, new object[] { d, true, false });
            // Sends length_format, then runs up to 200 rounds of 5 ms and a frame until the
            // model's value matches.
            void Format(int f)
            {
                sketchup.Send(new { cmd = "setconfig", name = "length_format", v = new double[] { f } });
                for (int i = 0; i < 200 && (int)SceneLoader.Get<Model>().length_format != f; i++) { Thread.Sleep(5); Frame(); }
            }
            try
            {
                Format(0);      // decimal, metres
                Assert.Equal("1.25 m", D(1.25));
                Assert.Equal("850 mm", D(0.85));
                // 1.2534 m is not exact at two decimals, so it is shown with a leading ~ as 1.25
                // m.
                Assert.Equal("~ 1.25 m", D(1.2534));
                Assert.Equal("12.00 m²", (string)area.Invoke(null, new object[] { 12.0 }));
                Format(2);      // engineering, feet
                Assert.Equal("3.50'", D(3.5 * 0.3048));
                Assert.Equal("4'", D(4 * 0.3048));
                Format(1);      // architectural, feet and inches to 1/8
                // 50.5 inches is 4 feet 2.5 inches, shown as 4' 2 ½''. The fractional format shows
                // the whole 50 ½''.
                Assert.Equal("4' 2 ½''", D(50.5 * 0.0254));
                Format(3);      // fractional, inches
                Assert.Equal("50 ½''", D(50.5 * 0.0254));
            }
            finally
            {
                // Format 0 is set back so that later tests see the same format.
                Format(0);
            }
        }
    }
}
