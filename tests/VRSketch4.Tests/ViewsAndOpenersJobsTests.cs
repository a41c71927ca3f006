/*
 * Drives the program's dialogs and tool views with simulated Touch input, one player-loop frame at
 * a time, and checks both what reaches the SketchUp fixture and what the UI shows. Frame pins the
 * head and both hands, then runs a frame. The static right_pos is the right hand's position: the
 * helpers move it, and each test puts it back to rest. Press, PickTool, PointAndClick and Menu
 * build tool box picks, dialog clicks and menu choices out of button states. Sent drains the
 * fixture's queue and Op takes the last message of a command. CloudPeer is a local HTTP and
 * WebSocket server used as the cloud.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;
using VRSketch4.Dialog;
using VRSketch4.Standalone;
using Xunit;

namespace VRSketch4.Tests
{
    // The jobs that need a view or an opener of their own: the dialogs that the tool box opens, the sound of a
    // note, the camera icon, the notes' eraser, a layer's Visible box, the warehouse keyboard, the frame rate,
    // a collaboration joined from SketchUp.  A model from SketchUp (the tool framework's fixture) starts the
    // tools; the right hand moves and presses the Touch buttons between frames, and points at the dialogs.
    public class ViewsAndOpenersJobsTests : IClassFixture<ToolFrameworkJobsTests.SketchUpWithModel>
    {
        /// <summary>
        /// the shared fixture, with a model loaded: its received queue, Send and Connect are the
        /// program's SketchUp side for every test here
        /// </summary>
        readonly ToolFrameworkJobsTests.SketchUpWithModel sketchup;

        public ViewsAndOpenersJobsTests(ToolFrameworkJobsTests.SketchUpWithModel sketchup)
        {
            this.sketchup = sketchup;
            // xUnit builds a new instance for each test, so this reset clears any button or stick
            // state that an earlier test left pressed
            OVRInput.Reset();
        }

        /// <summary>
        /// where the right hand waits between gestures; PickTool's moves and every restore are
        /// relative to it
        /// </summary>
        static readonly Vector3 rest = new Vector3(0.2f, 1.2f, 0.3f);
        /// <summary>
        /// read by every Frame, so changing it moves the hand on the next frame, not at once
        /// </summary>
        static Vector3 right_pos = rest;

        static void Frame()
        {
            // the rig's anchors are set again before each frame so the tools see the head, the
            // left hand and right_pos, whatever the player loop did to them
            var rig = UnityEngine.Object.FindObjectOfType<OVRCameraRig>();
            rig.centerEyeAnchor.SetPositionAndRotation(new Vector3(0, 1.6f, 0), Quaternion.identity);
            rig.leftHandAnchor.SetPositionAndRotation(new Vector3(-0.2f, 1.2f, 0.3f), Quaternion.identity);
            rig.rightHandAnchor.SetPositionAndRotation(right_pos, Quaternion.identity);
            PlayerLoop.RunFrame();
        }

        static void Frames(int n) { for (int i = 0; i < n; i++) Frame(); }

        static void RunUntil(Func<bool> condition, string what)
        {
            // at most 1000 frames with a 2 ms sleep each, which leaves time for network threads;
            // the condition is tested once more after the loop so the assert reports its final
            // value
            for (int i = 0; i < 1000 && !condition(); i++)
            {
                Frame();
                Thread.Sleep(2);
            }
            Assert.True(condition(), "timed out waiting for " + what);
        }

        /// <summary>
        /// the controller with index 1; Single throws if there is none or more than one
        /// </summary>
        static Controller Right => Baroque.GetControllers().Single(c => c.index == 1);
        static ToolSelectionUI Toolbox => SceneLoader.Get<ToolSelectionUI>();
        /// <summary>
        /// 'true' includes inactive children, so an icon is found whether or not the tool box is
        /// unfolded; First throws if no icon has that name
        /// </summary>
        static GrayTool Icon(string name) => Toolbox.GetComponentsInChildren<GrayTool>(true).First(g => g.toolName == name);

        static void Press(OVRInput.Button b, bool pressed, int frames = 2)
        {
            // the state is held for 'frames' frames (2 by default) so the program sees the change
            // and at least one frame in the new state
            OVRInput.SetButton(b, OVRInput.Controller.RTouch, pressed);
            Frames(frames);
        }

        // the tool box on A: the hand moves (from where it rests), waits for the icons to unfold, and the release
        // takes the icon pointed at, whose name is returned
        static string PickTool(params Vector3[] moves)
        {
            // holding A for 3 frames opens the tool box around the hand
            Press(OVRInput.Button.One, true, 3);
            foreach (var m in moves)
            {
                // each move is an offset from rest, not from the last position: (-0.15, 0.07, 0)
                // puts the hand at (0.05, 1.27, 0.3)
                right_pos = rest + m;
                // 20 frames at each stop give the icons time to unfold and the pointing time to
                // update
                Frames(20);
            }
            // the hint is read while A is still held, before the release picks; null when no hint
            // is showing
            string pointed = Toolbox.textHint.activeSelf ? Toolbox.textHint.GetComponentInChildren<Text>().text : null;
            Press(OVRInput.Button.One, false, 3);
            right_pos = rest;
            Frame();
            return pointed;
        }

        // the hand on a UI element of a dialog and a trigger click there (PopupDialogTool and the canvas' raycast)
        static void PointAndClick(Component target)
        {
            // the caller's hand position is kept and put back after the click
            var back = right_pos;
            right_pos = target.transform.position;
            Frames(2);
            // press and release of 2 frames each make one full trigger click at the target
            Press(OVRInput.Button.PrimaryIndexTrigger, true);
            Press(OVRInput.Button.PrimaryIndexTrigger, false);
            right_pos = back;
            Frames(2);
        }

        // the tool's menu on B, and the item whose label ends with 'text' pointed at
        static void Menu(string text)
        {
            // a click on B opens the current tool's popup menu
            Press(OVRInput.Button.Two, true);
            Press(OVRInput.Button.Two, false);
            var menu = UnityEngine.Object.FindObjectOfType<PopupMenu>();
            // Single throws if no button label, or more than one, ends with 'text'
            PointAndClick(menu.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text.EndsWith(text)));
        }

        IDisposable RightTool(string name)
        {
            // the current tool is saved so the Restore below can reselect it
            var before = Toolbox.GetGrayTool(Right);
            Toolbox.ChangeSelectedTool(Right, Icon(name));
            Frames(2);
            // on Dispose the temporary dialog closes and the tool is cancelled before the old tool
            // is reselected; then the hand and input go back to their start state
            return new ToolFrameworkJobsTests.Restore(() =>
            {
                PopupDialog.CloseExistingTemporaryDialog();
                Toolbox.ToolCancel();
                Toolbox.ChangeSelectedTool(Right, before);
                right_pos = rest;
                OVRInput.Reset();
                Frames(2);
            });
        }

        // what the program sent to SketchUp since the last call, once 'cmd' is among it
        List<JsonElement> Sent(string cmd)
        {
            var got = new List<JsonElement>();
            // up to 300 frames until a message with 'cmd' has arrived; if it never does, what
            // arrived is still returned and the caller's Op or Contains fails
            for (int i = 0; i < 300 && !got.Any(o => o.GetProperty("cmd").GetString() == cmd); i++)
            {
                Frame();
                Thread.Sleep(2);
                // the whole queue is drained each time; "position" messages are dropped, so they
                // don't crowd out the edits that tests look for
                while (sketchup.received.TryDequeue(out var o))
                    if (o.GetProperty("cmd").GetString() != "position")
                        got.Add(o);
            }
            return got;
        }

        // a message of SketchUp with raw bytes after it (the protocol's "rawlength")
        void SendRaw(object o, byte[] raw)
        {
            var json = JsonSerializer.SerializeToNode(o).AsObject();
            // "rawlength" tells the reader how many raw bytes follow the JSON
            json["rawlength"] = raw.Length;
            byte[] body = System.Text.Encoding.UTF8.GetBytes(json.ToJsonString());
            // the fixture's private "stream" field, read by reflection, is the connection to the
            // program
            var stream = (System.IO.Stream)typeof(ToolFrameworkJobsTests.SketchUpWithModel)
                .GetField("stream", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(sketchup);
            lock (stream)
                stream.Write(BitConverter.GetBytes(body.Length).Concat(body).Concat(raw).ToArray());
        }

        /// <summary>
        /// the last message with that cmd; Last throws if there is none
        /// </summary>
        static JsonElement Op(List<JsonElement> got, string cmd) => got.Last(o => o.GetProperty("cmd").GetString() == cmd);

        // the cloud server's end on 127.0.0.1: the warehouse's suggestions and pages of 8 models, searched by name
        // among 'models', each with a thumbnail from the base; a WebSocket (a session) gets {"cmd":"welcome","id":1}; the paths asked are kept
        sealed class CloudPeer : IDisposable
        {
            readonly System.Net.HttpListener http = new System.Net.HttpListener();
            /// <summary>
            /// 11 names, "chair 1" to "chair 10" and "table": "chair" matches 10 of them, which
            /// gives 8 on page 0 and 2 on page 1
            /// </summary>
            readonly string[] models = Enumerable.Range(1, 10).Select(i => "chair " + i).Append("table").ToArray();
            /// <summary>
            /// filled from pool tasks, hence the concurrent queue
            /// </summary>
            public readonly System.Collections.Concurrent.ConcurrentQueue<string> paths = new System.Collections.Concurrent.ConcurrentQueue<string>();
            public readonly string Url;

            public CloudPeer()
            {
                // binding port 0 lets the OS choose a free port; the probe is stopped and
                // HttpListener takes that port
                var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                probe.Start();
                Url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                http.Prefixes.Add(Url + "/");
                http.Start();
                new Thread(Run) { IsBackground = true }.Start();
            }

            void Run()
            {
                // GetContext throws once Dispose closes the listener, which ends this background
                // thread
                while (http.IsListening)
                {
                    System.Net.HttpListenerContext ctx;
                    try { ctx = http.GetContext(); }
                    catch (Exception) { return; }
                    // each request runs on its own task, so a WebSocket session doesn't block
                    // later requests
                    System.Threading.Tasks.Task.Run(() => Serve(ctx));
                }
            }

            async System.Threading.Tasks.Task Serve(System.Net.HttpListenerContext ctx)
            {
                // recorded first, WebSocket upgrades included, so the tests can check which paths
                // were asked
                paths.Enqueue(ctx.Request.Url.PathAndQuery);
                if (ctx.Request.IsWebSocketRequest)
                {
                    // after the welcome, the server reads and discards messages until the client
                    // sends Close, then closes its side; errors from a dropped connection end the
                    // session quietly
                    var ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
                    await ws.SendAsync(System.Text.Encoding.UTF8.GetBytes("{\"cmd\":\"welcome\",\"id\":1}"),
                                       System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
                    var buffer = new byte[65536];
                    try
                    {
                        while ((await ws.ReceiveAsync(buffer, CancellationToken.None)).MessageType != System.Net.WebSockets.WebSocketMessageType.Close) { }
                        await ws.CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    }
                    catch (Exception) { }
                    return;
                }
                // without "q" the search is empty, and every name contains the empty string
                string q = ctx.Request.QueryString["q"] ?? "";
                var found = models.Where(m => m.Contains(q));
                // /warehouse/suggest answers with up to 3 names, one per line; any other path
                // answers with a JSON page of up to 8 models, skipping 8 × page ("page" defaults
                // to 0)
                string body = ctx.Request.Url.AbsolutePath == "/warehouse/suggest" ? string.Join("\n", found.Take(3))
                    : JsonSerializer.Serialize(new { models = found.Skip(8 * int.Parse(ctx.Request.QueryString["page"] ?? "0")).Take(8)
                                                                   .Select(m => new { id = m, name = m, author = "tester", size = 1000, thumbnail = "thumbs/" + m.Replace(' ', '-') + ".png" }) });
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                ctx.Response.OutputStream.Write(bytes);
                ctx.Response.Close();
            }

            public void Dispose() => http.Close();
        }

        static void CloseDialogs()
        {
            // the four dialog types these tests open; the frames let the closing take effect
            // before the next step
            PopupDialogsContainer.CloseDialog<SettingsDialog>();
            PopupDialogsContainer.CloseDialog<CloudModelDlg>();
            PopupDialogsContainer.CloseDialog<MessageBoxDialog>();
            PopupDialogsContainer.CloseDialog<AudioDlgPlayer>();
            Frames(2);
        }

        [Fact]
        public void Tool_box_opens_the_settings_dialog_on_its_last_page_and_the_cloud_models_dialog()
        {
            CloseDialogs();
            // opened, switched to Layers and closed, so that the tool box's "Settings..." must
            // reopen it on that page
            var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
            Frame();
            dlg.ActivatePage<SettingsLayers>();
            dlg.GetComponent<PopupDialog>().DoCloseDialog();
            try
            {
                // left of the teleport tool: "Settings...", and above it "Cloud models..."
                Assert.Equal("Settings...", PickTool(new Vector3(0, 0.03f, 0), new Vector3(-0.15f, 0.07f, 0)));
                dlg = PopupDialogsContainer.GetDialog<SettingsDialog>();
                Assert.NotNull(dlg);
                Assert.True(dlg.GetComponentInChildren<SettingsLayers>(true).pageActive);
                Assert.Equal("15.1.0", dlg.GetComponentsInChildren<VRSketchVersion>().Single().GetComponent<Text>().text);
                // a click on the Components tab must switch pages
                PointAndClick(dlg.transform.Find("Canvas/Tabs/Components"));
                Assert.True(dlg.GetComponentInChildren<SettingsComponents>(true).pageActive);
                PointAndClick(dlg.transform.Find("Canvas/Close"));
                Assert.Null(PopupDialogsContainer.GetDialog<SettingsDialog>());

                // a third stop, 6 cm above "Settings...", is needed to reach "Cloud models..."
                Assert.Equal("Cloud models...", PickTool(new Vector3(0, 0.03f, 0), new Vector3(-0.15f, 0.07f, 0), new Vector3(-0.15f, 0.13f, 0)));
                var cloud = PopupDialogsContainer.GetDialog<CloudModelDlg>();
                Assert.NotNull(cloud);
                Frame();
                // a frame first, so the dialog's buttons exist before they are searched
                var close = cloud.GetComponentsInChildren<Button>().Single(b => b.name == "Close");
                PointAndClick(close);
                Assert.Null(PopupDialogsContainer.GetDialog<CloudModelDlg>());
                // picking either command leaves the right hand's tool as it was
                Assert.Equal("Teleport", Toolbox.GetGrayTool(Right).toolName);         // a command, not a tool
            }
            finally
            {
                CloseDialogs();
            }
        }
        [Fact]
        public void Text_tool_opens_the_sound_of_the_note_it_touches_which_records_plays_and_erases()
        {
            CloseDialogs();
            // a note of the model as TextNotes shows it, 20 cm in front of the hand
            var notes = SceneLoader.Get<TextNotes>();
            // a note display under the model, placed 0.2 m in front of rest along z
            var dpy = UnityEngine.Object.Instantiate(notes.textNotePrefab, SceneLoader.Get<Model>().transform);
            dpy.entity_id = 401;
            dpy.d_textpivot = new Vector3d(0.2, 1.2, 0.5);
            dpy.transform.position = new Vector3(0.2f, 1.2f, 0.5f);
            // the collider with the notes' pick radius is what lets the Text tool's hand find this
            // display
            dpy.gameObject.AddComponent<SphereCollider>().radius = notes.pickRadius;
            try
            {
                using (RightTool("Text"))
                {
                    // hand on the note: its hint must be "move text"; then a trigger click and the
                    // hand goes back to rest
                    void Touch()
                    {
                        right_pos = dpy.transform.position;
                        Frames(2);
                        Assert.Equal("move text", Right.hints[0]);
                        Press(OVRInput.Button.PrimaryIndexTrigger, true);
                        Press(OVRInput.Button.PrimaryIndexTrigger, false);
                        right_pos = rest;
                    }
                    Touch();
                    // the touch sends edit_move_text for id 401 inside an edit that ends with
                    // edit_apply, and opens the sound dialog
                    var got = Sent("edit_apply");
                    Assert.Equal(401, Op(got, "edit_move_text").GetProperty("id").GetInt32());
                    var dlg = PopupDialogsContainer.GetDialog<AudioDlgPlayer>();
                    Assert.NotNull(dlg);
                    Frames(2);
                    Assert.Equal("●", dlg.recButton.GetComponentInChildren<Text>().text);     // no sound yet: record
                    Assert.False(dlg.playButton.interactable);

                    // record: the microphone's sound goes to SketchUp page by page, then the note is told
                    PointAndClick(dlg.recButton);
                    Assert.True(dlg.recordingText.gameObject.activeSelf);
                    // about 40 frames of recording, so at least page 0 is sent
                    Frames(40);
                    PointAndClick(dlg.recButton);
                    got = Sent("edit_apply");
                    Assert.Contains(got, o => o.GetProperty("cmd").GetString() == "audio" && o.GetProperty("subcmd").GetString() == "rec"
                                              && o.GetProperty("p").GetInt32() == 0);
                    // "record" 1 marks the note as having a sound
                    Assert.Equal(1, Op(got, "edit_move_text").GetProperty("record").GetInt32());
                    Assert.Equal("Record sound", Op(got, "edit_apply").GetProperty("name").GetString());
                    Assert.False(dlg.recordingText.gameObject.activeSelf);
                    PointAndClick(dlg.closeButton);
                    Assert.Null(PopupDialogsContainer.GetDialog<AudioDlgPlayer>());

                    // touched again, the note has its sound: the dialog asks SketchUp for it and plays it
                    dpy.has_sound = true;
                    Touch();
                    // with has_sound set, a touch asks SketchUp to play the sound instead of
                    // offering to record
                    got = Sent("audio");
                    Assert.Equal("play", Op(got, "audio").GetProperty("subcmd").GetString());
                    dlg = PopupDialogsContainer.GetDialog<AudioDlgPlayer>();
                    sketchup.Send(new { cmd = "recdata", v = new double[] { 401, 1718971200, 1, 2 } });     // 2 pages of 1/2 s
                    got = Sent("audio");
                    Assert.Equal(0, Op(got, "audio").GetProperty("p").GetInt32());
                    // one page of 16-bit samples: a square wave of ±16000 with a period of 40
                    // samples
                    var tone = new byte[2 * AudioClipReader.PAGE_SAMPLES];
                    for (int i = 0; i < AudioClipReader.PAGE_SAMPLES; i++)
                        BitConverter.GetBytes((short)(i % 40 < 20 ? 16000 : -16000)).CopyTo(tone, 2 * i);
                    // page 0 is asked for after the recdata header; both pages are sent, each with
                    // its index as id
                    SendRaw(new { cmd = "recdata", id = 0 }, tone);
                    SendRaw(new { cmd = "recdata", id = 1 }, tone);
                    // the wave icon grows taller than 40 while the sound plays, and pause can be
                    // clicked
                    RunUntil(() => dlg.waveIconImage.rectTransform.sizeDelta.y > 40, "the sound's wave");
                    Assert.True(dlg.pauseButton.interactable);
                    // play becomes clickable again at the end, with the scrollbar at its end, 1
                    RunUntil(() => dlg.playButton.interactable, "the end of the sound");
                    Assert.Equal(1f, dlg.scrollbar.value);

                    // the record button now erases the sound
                    Assert.Equal("erase recording", dlg.recButton.GetComponent<HintInPopupDialog>().hint);
                    PointAndClick(dlg.recButton);
                    got = Sent("edit_apply");
                    Assert.Equal(-1, Op(got, "edit_move_text").GetProperty("record").GetInt32());
                    Assert.Equal("Erase sound", Op(got, "edit_apply").GetProperty("name").GetString());
                    // the erase also clears the display's has_sound
                    Assert.False(dpy.has_sound);
                }
            }
            finally
            {
                CloseDialogs();
                UnityEngine.Object.Destroy(dpy.gameObject);
                Frame();
            }
        }
        [Fact]
        public void Camera_fixed_in_model_shows_its_icon_takes_the_photo_and_comes_to_the_hand()
        {
            using (RightTool("Camera"))
                try
                {
                    // "fixed in model" leaves the camera where it is in the model, with its icon
                    // shown
                    Menu("fixed in model");
                    Frames(3);
                    var icon = UnityEngine.Object.FindObjectsOfType<PhotoDragCamera>().Single();
                    // the icon's first child is its visible part
                    Assert.True(icon.transform.GetChild(0).gameObject.activeSelf);
                    Vector3 at = icon.transform.position;
                    Press(OVRInput.Button.PrimaryIndexTrigger, true);
                    Press(OVRInput.Button.PrimaryIndexTrigger, false);
                    // a trigger click takes the photo, which goes to SketchUp as save_photo
                    Assert.Contains(Sent("save_photo"), o => o.GetProperty("cmd").GetString() == "save_photo");

                    // 10 cm right and 10 cm down: a fixed camera must not follow the hand
                    right_pos = rest + new Vector3(0.1f, -0.1f, 0);                 // the camera stays in the model
                    Frames(3);
                    Assert.Equal(at, icon.transform.position);
                    Menu("bring camera here");
                    Frames(3);
                    // "bring camera here" puts the icon on the hand, to 3 decimals
                    Assert.Equal(0f, Vector3.Distance(right_pos, icon.transform.position), 3);
                    Assert.Equal("move the camera", Right.hints[0]);                 // its icon takes the hand
                }
                finally
                {
                    right_pos = rest;
                    Frames(2);
                    // the finally brings the camera tool back to "handheld" whether the asserts
                    // passed or failed
                    Menu("handheld");
                }
        }

        [Fact]
        public void Notes_stick_chooses_the_eraser_that_erases_the_note_drawn()
        {
            using (RightTool("Notes"))
            {
                // trigger held from 'from' through the midpoint to 'to', 2 frames at each point,
                // then released
                void Stroke(Vector3 from, Vector3 to)
                {
                    right_pos = from;
                    Frames(2);
                    Press(OVRInput.Button.PrimaryIndexTrigger, true);
                    right_pos = (from + to) / 2;
                    Frames(2);
                    right_pos = to;
                    Frames(2);
                    Press(OVRInput.Button.PrimaryIndexTrigger, false);
                    right_pos = rest;
                }
                // a short push of the stick, then release, picks a colour of the wheel
                void Stick(float x, float y)
                {
                    OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch, new Vector2(x, y));
                    Frames(3);
                    OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch, Vector2.zero);
                    Frames(2);
                }
                try
                {
                    // a 4 cm stroke is drawn, with erase 0
                    Stroke(rest, rest + new Vector3(0.04f, 0, 0));
                    var drawn = Op(Sent("edit_apply"), "edit_set_note");
                    Assert.Equal(0, drawn.GetProperty("erase").GetInt32());
                    Stick(-0.78f, -0.62f);                               // the last colour of the wheel: transparent
                    Assert.Equal("erase notes", Right.hints[0]);
                    // from 3 cm to 1 cm, inside the first stroke, so the eraser crosses it
                    Stroke(rest + new Vector3(0.03f, 0, 0), rest + new Vector3(0.01f, 0, 0));
                    var erased = Op(Sent("edit_apply"), "edit_set_note");
                    Assert.Equal(1, erased.GetProperty("erase").GetInt32());
                    // the same key shows that the eraser acted on the note that was drawn
                    Assert.Equal(drawn.GetProperty("key").GetInt32(), erased.GetProperty("key").GetInt32());
                }
                finally
                {
                    // the finally brings the stick back to the first colour, red, for later tests
                    Stick(0, -1);                                        // back to the first colour, red
                }
            }
        }

        [Fact]
        public void Layers_page_of_a_model_without_layers_offers_to_add_one()
        {
            CloseDialogs();
            var model = SceneLoader.Get<Model>();
            // the model's layers and the static notes layer name are saved here and put back in
            // the finally, since the fixture's model is shared
            var saved_layers = model.all_layers;
            string saved_notes_layer = SettingsLayers.current_notes_layer_name;
            try
            {
                // an empty layer list from SketchUp; the wait is for the model to apply it
                sketchup.Send(new { cmd = "layers", names = new string[0], id_list = new int[0] });
                RunUntil(() => model.all_layers != null && model.all_layers.Length == 0, "no layers");
                var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(Right);
                Frame();
                var page = dlg.ActivatePage<SettingsLayers>();
                Assert.Empty(page.contentRtr.GetComponentsInChildren<Toggle>());
                // no Visible boxes, only one button, and it can be clicked
                Assert.True(page.contentRtr.GetComponentsInChildren<Button>().Single().interactable);      // "add layer"
            }
            finally
            {
                CloseDialogs();
                model.all_layers = saved_layers;
                SettingsLayers.current_notes_layer_name = saved_notes_layer;
                Frame();
            }
        }

        [Fact]
        public void Layers_page_Visible_box_pointed_at_hides_the_layer_in_SketchUp()
        {
            CloseDialogs();
            var model = SceneLoader.Get<Model>();
            var saved_layers = model.all_layers;
            string saved_notes_layer = SettingsLayers.current_notes_layer_name;
            try
            {
                sketchup.Send(new { cmd = "layers", names = new[] { "Layer0", "Roof" }, id_list = new[] { 1, 1 } });
                RunUntil(() => model.all_layers != null && model.all_layers.Length == 2, "the layers");
                var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(Right);
                Frame();
                var page = dlg.ActivatePage<SettingsLayers>();
                // each layer's row holds its Toggle and its name; the one whose name is "Roof" is
                // chosen
                var roof = page.contentRtr.GetComponentsInChildren<Toggle>().Single(t => t.transform.parent.GetComponentInChildren<Text>().text == "Roof");
                Assert.True(roof.isOn);
                PointAndClick(roof);
                var got = Sent("edit_apply");
                var op = Op(got, "edit_change_layer");
                // a click on a checked box hides that layer: edit_change_layer with op "hide"
                Assert.Equal(("Roof", "hide"), (op.GetProperty("name").GetString(), op.GetProperty("op").GetString()));
                Assert.False(roof.isOn);
            }
            finally
            {
                CloseDialogs();
                // the blinking objects and the wait animation are cleared as well before the
                // layers go back
                ExecuteOp.RemoveBlinkingGameObjects(0);
                SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
                model.all_layers = saved_layers;
                SettingsLayers.current_notes_layer_name = saved_notes_layer;
                Frame();
            }
        }

        [Fact]
        public void Options_page_shows_the_frame_rate()
        {
            CloseDialogs();
            var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
            try
            {
                Frame();
                var page = dlg.ActivatePage<SettingsOptions>();
                // 130 frames before reading; the text must parse as an integer from 59 to 61, or
                // the test fails
                Frames(130);
                Assert.InRange(int.Parse(page.fpsText.text), 59, 61);
            }
            finally
            {
                CloseDialogs();
            }
        }
        [Fact]
        public void Warehouse_keyboard_types_the_search_with_suggestions_and_Enter_shows_the_pages_of_results()
        {
            CloseDialogs();
            var conn = SceneLoader.Get<NetworkConn>();
            string saved_url = conn.cloud_base_url;
            using var cloud = new CloudPeer();
            // the warehouse asks the local peer; the old base URL is put back in the finally
            conn.cloud_base_url = cloud.Url;
            try
            {
                var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(Right);
                Frame();
                var page = dlg.ActivatePage<SettingsWarehouse>();
                Frame();
                Assert.True(page.keyboardBox.gameObject.activeInHierarchy);
                Transform Key(string name) => page.keyboardBox.Find(name);
                // the search is typed by clicking the keyboard's keys one by one
                foreach (var key in new[] { "c", "h", "a", "i", "r" })
                    PointAndClick(Key(key));
                Assert.Equal("chair", page.searchInputField.text);
                string[] Suggestions() => page.suggestionsRect.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>().text).ToArray();
                RunUntil(() => Suggestions().Contains("chair 1"), "the suggestions");
                // the peer's suggest answer: the first 3 names that contain "chair"
                Assert.Equal(new[] { "chair 1", "chair 2", "chair 3" }, Suggestions().Take(3));

                // Enter hides the keyboard and asks for page 0 of the search
                PointAndClick(Key("Enter"));
                Assert.False(page.keyboardBox.gameObject.activeInHierarchy);
                // result rows are the children that have an "Author" child; the first Text is the
                // model's name
                string[] Results() => Enumerable.Range(0, page.contentRtr.childCount).Select(i => page.contentRtr.GetChild(i)).Where(t => t.Find("Author") != null).Select(t => t.GetComponentInChildren<Text>().text).ToArray();
                RunUntil(() => Results().Length == 8, "the first page");
                Assert.Equal("chair 1", Results()[0]);
                Assert.Contains(cloud.paths, p => p == "/warehouse/search?q=chair&page=0");
                RunUntil(() => cloud.paths.Contains("/thumbs/chair-1.png"), "the thumbnail, from the server's base");
                // below the 8 results, out of the page until the list scrolls: the EventSystem's click
                page.contentRtr.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == "load more")
                    .OnPointerClick(new UnityEngine.EventSystems.PointerEventData());
                // page 1 adds the 2 matches left, "chair 9" and "chair 10", for 10 results
                RunUntil(() => Results().Length == 10, "the second page");
            }
            finally
            {
                conn.cloud_base_url = saved_url;
                WarehouseData.ClearTemporaryStorage();
                CloseDialogs();
            }
        }

        [Fact]
        public void SketchUp_joins_a_collaboration_through_the_collab_code_and_the_splash_screen_shows_the_network_speed()
        {
            CloseDialogs();
            var conn = SceneLoader.Get<NetworkConn>();
            string saved_url = conn.cloud_base_url;
            bool saved_started = CloudModelDlg.loading_model_started;
            using var cloud = new CloudPeer();
            try
            {
                // the cloud base URL comes from SketchUp's setconfig, not from conn
                sketchup.Send(new { cmd = "setconfig", name = "cloud_server", names = new[] { cloud.Url } });
                // "multiedit:" and a code make the load join a collaboration
                sketchup.Send(new { cmd = "load_remote_model", name = "multiedit:123456789" });
                RunUntil(() => UnityEngine.Object.FindObjectOfType<CollabCode>() != null, "the collaboration note");
                var note = UnityEngine.Object.FindObjectOfType<CollabCode>();
                // the code appears on the note in groups of three digits
                Assert.Equal("123 456 789", note.codeText.text);
                RunUntil(() => note.statusText.text == "connected", "the session");
                // the session is a WebSocket on /collab/<code>, with a name query
                Assert.Contains(cloud.paths, p => p.StartsWith("/collab/123456789?name="));
                // a digit more on the note's full code changes nothing: the session goes on
                note.keysRoot.Find("5").GetComponent<Button>().OnPointerClick(new UnityEngine.EventSystems.PointerEventData());
                Assert.Equal(("123 456 789", "connected"), (note.codeText.text, note.statusText.text));
                // still just one /collab/ request in the peer's log
                Assert.Single(cloud.paths, p => p.StartsWith("/collab/"));
                var speed = SceneLoader.Get<SplashScreen>().GetComponentInChildren<DownloadPanel>();
                RunUntil(() => speed.text.text.StartsWith("network speed: "), "the network speed");
            }
            finally
            {
                // the peer is closed first and given 10 frames for the program to see the session
                // end; the URL, the loading flag and the splash note are then put back and the
                // fixture's Connect is called
                cloud.Dispose();
                Frames(10);
                conn.cloud_base_url = saved_url;
                CloudModelDlg.loading_model_started = saved_started;
                SceneLoader.Get<SplashScreen>().ShowCollabScreenNote(false);
                sketchup.Connect();
                CloseDialogs();
            }
        }
    }
}
