/*
 * Drives the dialogs of the started scene without a headset. Each test opens a dialog, runs frames
 * with PlayerLoop and clicks buttons by calling their pointer handlers directly. Tests that need
 * the link connect a SketchUpPeer over TCP to the program's listener, push length-prefixed JSON
 * into it and read the program's replies in order with Next. Every test saves what it changes,
 * such as model scenes and layers, static settings, the sky and files on disk, and puts it back in
 * a finally block or through the page, because all tests share the scene that
 * SceneFixture.EnsureStarted starts.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ICSharpCode.SharpZipLib.Zip;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRSketch4.Dialog;
using Xunit;

namespace VRSketch4.Tests
{
    // The dialogs of the started scene, opened as the program opens them (PopupDialogsContainer.OpenDialog<T>
    // and the dialogs' own static openers), their buttons clicked through their UI components.
    public class DialogJobsTests
    {
        // the EventSystem's click on a UI object: to the first object up the hierarchy that handles it
        static void Click(Component c)
        {
            // Walks up from c to the first transform that has any IPointerClickHandler, calls each
            // handler there and stops, so a click on a Text inside a button reaches the button.
            // When no ancestor handles clicks, nothing happens.
            for (var t = c.transform; t != null; t = t.parent)
            {
                var handlers = t.GetComponents<IPointerClickHandler>();
                if (handlers.Length == 0)
                    continue;
                foreach (var h in handlers)
                    h.OnPointerClick(new PointerEventData());
                return;
            }
        }

        /// <summary>
        /// Finds the child at the slash-separated path below root; a missing path gives null, and
        /// GetComponent on it throws.
        /// </summary>
        static Button ButtonAt(Component root, string path) => root.transform.Find(path).GetComponent<Button>();

        // SketchUp's end of the link, connected to the program's listener as the VR Sketch extension does
        sealed class SketchUpPeer : IDisposable
        {
            /// <summary>
            /// Each receive waits at most 5 s, so a silent program makes Read throw instead of
            /// hang.
            /// </summary>
            readonly Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { ReceiveTimeout = 5000 };

            public SketchUpPeer()
            {
                var conn = SceneLoader.Get<NetworkConn>();
                // not another program's listener (the port is fixed): this process must hold it
                var listener = typeof(NetworkConn).GetField("listener", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                Assert.True(listener.GetValue(conn) != null, "port 17352 is taken by another process");
                // After connecting, waits up to 500 frames, 1 ms apart, for the program to accept
                // the link and treat it as ready for edits.
                socket.Connect(IPAddress.Loopback, 17352);
                for (int i = 0; i < 500 && !conn.IsConnectedForEdits(); i++)
                {
                    PlayerLoop.RunFrame();
                    System.Threading.Thread.Sleep(1);
                }
                Assert.True(conn.IsConnectedForEdits());
            }

            public void Send(string json)
            {
                // Frames the message as a 4-byte little-endian length followed by the UTF-8 bytes;
                // a 10-byte JSON text goes out as 0A 00 00 00 and then the text.
                var bytes = Encoding.UTF8.GetBytes(json);
                var header = new byte[4];
                BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
                socket.Send(header.Concat(bytes).ToArray());
            }

            byte[] Read(int n)
            {
                var buffer = new byte[n];
                for (int pos = 0; pos < n;)
                {
                    // Receive may return fewer bytes than asked, so the loop carries on from pos
                    // until n bytes are in; a count of 0 means the program closed the socket.
                    int count = socket.Receive(buffer, pos, n - pos, SocketFlags.None);
                    Assert.True(count > 0, "the program closed the connection");
                    pos += count;
                }
                return buffer;
            }

            // the next message whose "cmd" is 'cmd' (position updates and the rest skipped), run frames until it comes
            public JsonElement Next(string cmd)
            {
                // Messages with other commands are read and dropped, so Next calls must follow the
                // order in which the program sends. Asking for a command that was already skipped
                // finds nothing and times out after 500 rounds.
                for (int i = 0; i < 500; i++)
                {
                    while (socket.Available > 0)
                    {
                        // Each message is a 4-byte little-endian length and that much JSON. When
                        // the JSON has rawlength, that many binary bytes follow and are skipped as
                        // well, keeping the stream aligned on the next header.
                        var json = JsonDocument.Parse(Read(BinaryPrimitives.ReadInt32LittleEndian(Read(4)))).RootElement;
                        if (json.TryGetProperty("rawlength", out var raw))
                            Read(raw.GetInt32());
                        if (json.TryGetProperty("cmd", out var c) && c.GetString() == cmd)
                            return json;
                    }
                    // A frame runs only when nothing is waiting, giving the program a chance to
                    // send more.
                    PlayerLoop.RunFrame();
                    System.Threading.Thread.Sleep(1);
                }
                throw new TimeoutException("no " + cmd);
            }

            public void Dispose()
            {
                // Closes from this end and waits for IsConnectedForEdits to turn false, so the
                // caller can assert that the program saw the disconnect.
                socket.Close();
                var conn = SceneLoader.Get<NetworkConn>();
                for (int i = 0; i < 500 && conn.IsConnectedForEdits(); i++)
                {
                    PlayerLoop.RunFrame();
                    System.Threading.Thread.Sleep(1);
                }
            }
        }

        /// <summary>
        /// One ButtonWithTransition per scene. "Warehouse" is left out, so list indexes match scene
        /// indexes, as change_to_scene's index 2 for the third button shows.
        /// </summary>
        static List<ButtonWithTransition> SceneItems(SettingsScenes page) =>
            page.contentRtr.GetComponentsInChildren<ButtonWithTransition>().Where(b => b.name != "Warehouse").ToList();

        [Fact]
        public void Scenes_page_teleports_to_a_scene_or_asks_SketchUp_and_renames_it_through_the_knob_menu()
        {
            SceneFixture.EnsureStarted();
            PlayerLoop.RunFrames(3);
            var model = SceneLoader.Get<Model>();
            // The property is written through reflection, and saved_scenes goes back the same way
            // in finally.
            var scenes_property = typeof(Model).GetProperty(nameof(Model.all_scenes));
            var saved_scenes = model.all_scenes;
            var saved_layers = model.all_layers;
            // the scenes and layers of a model from SketchUp ("scenes", "set_scene", "layers")
            scenes_property.SetValue(model, new List<Model.Scene>
            {
                new Model.Scene { name = "Front", v_location = new double[] { 0, 0, 0 } },
                new Model.Scene { name = "Roofless", v_location = new double[] { 2, 0, 3 }, hidden_layers = new[] { 1 } },
            });
            // Two layers; the scene "Roofless" hides index 1, which is "Roof".
            model.all_layers = new[] { new Model.Layer { name = "Layer0", visible = true, default_visible = true },
                                       new Model.Layer { name = "Roof", visible = true, default_visible = true } };
            var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
            try
            {
                PlayerLoop.RunFrame();
                Click(ButtonAt(dlg, "Canvas/Tabs/Scenes"));
                var page = dlg.GetComponentInChildren<SettingsScenes>();
                Assert.Equal(new[] { "Front", "Roofless" }, SceneItems(page).Select(b => b.GetComponentInChildren<Text>().text));
                // The add button is the only Button in the content that is not a
                // ButtonWithTransition.
                var add = page.contentRtr.GetComponentsInChildren<Button>().Single(b => !(b is ButtonWithTransition));
                Assert.False(add.interactable);                     // adding scenes needs SketchUp

                // not connected: the program teleports itself, with the scene's hidden layers
                Click(SceneItems(page)[1]);
                // Roofless hides layer 1, so Layer0 stays shown and Roof is hidden; Warehouse then
                // shows both again.
                Assert.Equal(new[] { true, false }, model.all_layers.Select(l => l.visible));
                Click(page.contentRtr.GetComponentsInChildren<ButtonWithTransition>().Single(b => b.name == "Warehouse"));
                Assert.Equal(new[] { true, true }, model.all_layers.Select(l => l.visible));
                PlayerLoop.RunFrames(60);                           // the teleport's fade

                using (var sketchup = new SketchUpPeer())
                {
                    // The peer's scenes message replaces the list with three names. The loop runs
                    // up to 2000 frames until three scene buttons exist.
                    sketchup.Send("{\"cmd\":\"scenes\",\"names\":[\"Front\",\"Back\",\"Side\"]}");
                    for (int i = 0; i < 2000 && SceneItems(page).Count != 3; i++)
                    {
                        PlayerLoop.RunFrame();
                        System.Threading.Thread.Sleep(1);
                    }
                    Assert.Equal(new[] { "Front", "Back", "Side" }, SceneItems(page).Select(b => b.GetComponentInChildren<Text>().text));
                    Assert.True(page.contentRtr.GetComponentsInChildren<Button>().Single(b => !(b is ButtonWithTransition)).interactable);

                    // connected: SketchUp changes the scene
                    Click(SceneItems(page)[2]);
                    // While connected, the click is not carried out locally. The program sends
                    // change_to_scene with the button's index, 2 for "Side".
                    Assert.Equal(2, sketchup.Next("change_to_scene").GetProperty("index").GetInt32());

                    // the knob shows on hover; its menu renames the scene through a keypad
                    var side = SceneItems(page)[2];
                    // Hover and the knob's pointer-down are called directly; two frames let the
                    // PopupMenu appear.
                    side.OnPointerEnter(new PointerEventData());
                    var knob = side.transform.Find("Knob");
                    Assert.True(knob.gameObject.activeSelf);
                    knob.GetComponent<GraphicWithClick>().OnPointerDown(new PointerEventData());
                    PlayerLoop.RunFrames(2);
                    var menu = UnityEngine.Object.FindObjectOfType<PopupMenu>();
                    Assert.True(menu.transform.Find("delete (no undo!)").GetComponent<Button>().interactable);
                    Click(menu.transform.Find("rename...").GetComponent<Button>());
                    PlayerLoop.RunFrames(2);
                    var keypad = PopupDialogsContainer.GetDialog<TextKeypad>();
                    // The keypad is titled for the rename and filled with the old name.
                    Assert.Equal(("Rename Scene", "Side"), (keypad.titleText.text, keypad.inputField.text));
                    keypad.inputField.text = "Left";
                    Click(keypad.keysRoot.GetComponentsInChildren<Button>().Single(b => b.name == "Enter"));
                    // The rename, the apply with keep_selected and the feedback must be read in
                    // this order, because Next drops whatever it skips.
                    var rename = sketchup.Next("edit_rename_scene");
                    Assert.Equal((2, "Side", "Left"), (rename.GetProperty("index").GetInt32(), rename.GetProperty("old_name").GetString(),
                                                      rename.GetProperty("new_name").GetString()));
                    Assert.True(sketchup.Next("edit_apply").GetProperty("keep_selected").GetBoolean());
                    sketchup.Next("feedback");
                }
                // Disposing the peer has already waited for the program to see the link close.
                Assert.False(SceneLoader.Get<NetworkConn>().IsConnectedForEdits());
            }
            finally
            {
                // Clears what the connected edits may leave, blinking objects and the wait
                // animation, before the dialog closes and the saved scenes and layers go back.
                ExecuteOp.RemoveBlinkingGameObjects(0);
                SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
                dlg.GetComponent<PopupDialog>().DoCloseDialog();
                scenes_property.SetValue(model, saved_scenes);
                model.all_layers = saved_layers;
                PlayerLoop.RunFrame();
            }
        }

        [Fact]
        public void Layers_page_shows_hides_and_organizes_the_layers_of_SketchUp()
        {
            SceneFixture.EnsureStarted();
            PlayerLoop.RunFrames(3);
            var model = SceneLoader.Get<Model>();
            var saved_layers = model.all_layers;
            string saved_notes_layer = SettingsLayers.current_notes_layer_name;
            SettingsDialog dlg = null;
            try
            {
                using (var sketchup = new SketchUpPeer())
                {
                    // Cleared before the layers message, so the assertion below shows the program
                    // choosing a notes layer itself: "Layer0".
                    SettingsLayers.current_notes_layer_name = null;
                    // id_list gives each name's visibility in the order sent: Layer0 1, Walls 1,
                    // Roof 0.
                    sketchup.Send("{\"cmd\":\"layers\",\"names\":[\"Layer0\",\"Walls\",\"Roof\"],\"id_list\":[1,1,0]}");
                    for (int i = 0; i < 2000 && (model.all_layers == null || model.all_layers.Length != 3); i++)
                    {
                        PlayerLoop.RunFrame();
                        System.Threading.Thread.Sleep(1);
                    }
                    Assert.Equal("Layer0", SettingsLayers.current_notes_layer_name);

                    dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
                    PlayerLoop.RunFrame();
                    Click(ButtonAt(dlg, "Canvas/Tabs/Layers"));
                    var page = dlg.GetComponentInChildren<SettingsLayers>();
                    var items = page.contentRtr.GetComponentsInChildren<Toggle>().Select(t => t.transform.parent).ToList();
                    // Rows come in name order, not the order sent, so the visibilities read true,
                    // false, true for Layer0, Roof and Walls.
                    Assert.Equal(new[] { "Layer0", "Roof", "Walls" }, items.Select(t => t.GetComponentInChildren<Text>().text));
                    Assert.Equal(new[] { true, false, true }, items.Select(t => t.Find("Visible").GetComponent<Toggle>().isOn));
                    Assert.False(items[0].Find("Visible").GetComponent<Toggle>().interactable);     // Layer0 always shown

                    // Clicking Roof's hidden toggle sends a show request for it, followed by its
                    // edit_apply.
                    Click(items[1].Find("Visible").GetComponent<Toggle>());
                    var show = sketchup.Next("edit_change_layer");
                    Assert.Equal(("Roof", "show"), (show.GetProperty("name").GetString(), show.GetProperty("op").GetString()));
                    sketchup.Next("edit_apply");

                    // notes go to "Walls"; the knob menu of "Roof" moves them, or deletes the layer
                    items[2].Find("Notes").GetComponent<GraphicWithClick>().OnPointerDown(new PointerEventData());
                    Assert.Equal("Walls", SettingsLayers.current_notes_layer_name);
                    PlayerLoop.RunFrames(2);
                    // The rows are looked up again after the frames. Menu() opens the knob menu of
                    // the second row, Roof, each time it is called.
                    items = page.contentRtr.GetComponentsInChildren<Toggle>().Select(t => t.transform.parent).ToList();
                    PopupMenu Menu()
                    {
                        items[1].Find("Knob").GetComponent<GraphicWithClick>().OnPointerDown(new PointerEventData());
                        PlayerLoop.RunFrames(2);
                        return UnityEngine.Object.FindObjectOfType<PopupMenu>();
                    }
                    // The entry's text names the current notes layer, "Walls", and the target,
                    // "Roof".
                    Click(Menu().transform.Find("move notes from 'Walls' to 'Roof'").GetComponent<Button>());
                    var transfer = sketchup.Next("edit_layer_transfer_notes");
                    Assert.Equal(("Walls", "Roof"), (transfer.GetProperty("old_layer").GetString(), transfer.GetProperty("new_layer").GetString()));
                    PlayerLoop.RunFrame();
                    Click(Menu().transform.Find("delete layer, delete content").GetComponent<Button>());
                    var delete = sketchup.Next("edit_delete_layer");
                    // The entry that also deletes content sends remove_geometry 1.
                    Assert.Equal(("Roof", 1), (delete.GetProperty("name").GetString(), delete.GetProperty("remove_geometry").GetInt32()));

                    // The page content holds a single plain Button, which adds a layer.
                    Click(page.contentRtr.GetComponentsInChildren<Button>().Single());
                    sketchup.Next("edit_add_layer");
                }
            }
            finally
            {
                ExecuteOp.RemoveBlinkingGameObjects(0);
                SceneLoader.Get<WaitAnimation>().HideWaitAnimation();
                if (dlg != null)
                    dlg.GetComponent<PopupDialog>().DoCloseDialog();
                model.all_layers = saved_layers;
                // The static notes layer name outlives the dialog, so it is restored along with
                // the layers.
                SettingsLayers.current_notes_layer_name = saved_notes_layer;
                PlayerLoop.RunFrame();
            }
        }

        [Fact]
        public void SkyboxPicker_puts_a_360_image_as_the_sky_and_keeps_the_choice_in_the_settings()
        {
            SceneFixture.EnsureStarted();
            // A unique name in the temp folder; the small file's name comes from changing the
            // extension to ".small.png".
            string file = Path.Combine(Path.GetTempPath(), "vrsketch-sky-" + Guid.NewGuid().ToString("N") + ".png");
            string small = Path.ChangeExtension(file, ".small.png");
            // Only the width and height vary between the two files, written big-endian at offsets
            // 16 and 20; no pixel data is written.
            byte[] Png(int w, int h)     // the header is what gives the size
            {
                var png = new byte[33];
                new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(png, 0);
                BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(16), w);
                BinaryPrimitives.WriteInt32BigEndian(png.AsSpan(20), h);
                return png;
            }
            // 256 by 64 is accepted; 8 by 8 is refused below as too small.
            File.WriteAllBytes(file, Png(256, 64));
            File.WriteAllBytes(small, Png(8, 8));
            Material default_sky = RenderSettings.skybox;
            try
            {
                Assert.True(SkyboxPicker.SetCustomSkybox(file));
                Material sky = RenderSettings.skybox;
                Assert.NotSame(default_sky, sky);
                Assert.Equal(2f, sky.GetFloat("_YScale"));                 // a 4:1 image spans half the height
                Assert.Equal(0.25f, sky.GetFloat("_YStart"));
                Assert.Equal(256, sky.GetTexture("_MainTex").width);
                // The yaw becomes _Rotation with the opposite sign: 30 gives -30.
                SkyboxPicker.SetCustomSkyboxOrientation(new Vector2(30, 9));
                Assert.Equal(-30f, sky.GetFloat("_Rotation"));
                Assert.Equal(new Vector2(30, 9), SkyboxPicker.GetCustomSkyboxOrientation());

                Assert.False(SkyboxPicker.SetCustomSkybox(small));          // too small: the sky stays
                Assert.False(SkyboxPicker.SetCustomSkybox(file + ".missing"));
                Assert.Same(sky, RenderSettings.skybox);

                // When the sun turns with the model, the saved yaw is taken relative to the
                // model's own yaw, so the expected value subtracts it; otherwise it stays 30.
                float yaw = SettingsRendering.GetOptionSunTurnsWithModel() ? SceneLoader.Get<Model>().transform.localEulerAngles.y : 0f;
                SkyboxPicker.SaveInRegistry();
                string saved = PlayerPrefs.GetString("unity_skybox");
                // Saved as "yaw,pitch path" with invariant formatting, for example "30,9 "
                // followed by the path when the yaw offset is 0.
                Assert.Equal(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0},{1} {2}", 30f - yaw, 9f, file), saved);

                // the sky without clouds, then the saved custom sky again at the next start
                SkyboxPicker.SetDefaultSkybox(1);
                Assert.Same(SceneLoader.Get<Materials>().skyboxNoCloudsMat, RenderSettings.skybox);
                SkyboxPicker.SaveInRegistry();
                // A built-in sky is saved as its index alone.
                Assert.Equal("1", PlayerPrefs.GetString("unity_skybox"));
                // The custom string is written back and loaded, as a restart would read it.
                PlayerPrefs.SetString("unity_skybox", saved);
                SkyboxPicker.LoadFromRegistry();
                Assert.True(SkyboxPicker.CustomSkybox);
                Assert.Equal(file, SkyboxPicker.CustomSkyboxFilename);
                Assert.Equal(new Vector2(30f - yaw, 9f), SkyboxPicker.GetCustomSkyboxOrientation());

                // a fog colour tints a copy of the default sky
                SkyboxPicker.SetDefaultSkybox(0);
                SkyboxPicker.SetUniformColor(Color.red);
                Assert.NotSame(default_sky, RenderSettings.skybox);
                Assert.Equal(Color.red, RenderSettings.skybox.GetColor("_Tint"));
                SkyboxPicker.SetUniformColor(null);
                // Clearing the colour returns the default material itself, not a copy.
                Assert.Same(default_sky, RenderSettings.skybox);
            }
            finally
            {
                // Puts the default sky back and saves it, so the prefs keep no path to the deleted
                // temp file.
                SkyboxPicker.SetUniformColor(null);
                SkyboxPicker.SetDefaultSkybox(0);
                SkyboxPicker.SaveInRegistry();
                File.Delete(file);
                File.Delete(small);
            }
        }

        [Fact]
        public void Rendering_page_sends_the_shadow_time_and_date_to_SketchUp_and_saves_the_display_toggles()
        {
            SceneFixture.EnsureStarted();
            PlayerLoop.RunFrames(3);
            SettingsDialog dlg = null;
            try
            {
                using (var sketchup = new SketchUpPeer())
                {
                    // Seconds since the Unix epoch, at 12:30 in the day.
                    SettingsRendering.SetupShadowTime((new DateTime(2021, 6, 21, 12, 30, 0) - new DateTime(1970, 1, 1)).TotalSeconds);
                    dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
                    PlayerLoop.RunFrame();
                    Click(ButtonAt(dlg, "Canvas/Tabs/Rendering"));
                    var page = dlg.GetComponentInChildren<SettingsRendering>();
                    Assert.True(page.useTimeDateToggle.isOn);
                    Assert.Equal(("12:30", "jun.21"), (page.shadowTimeSlider.GetComponentInChildren<Text>().text,
                                                       page.shadowDateSlider.GetComponentInChildren<Text>().text));

                    // A DateTime converted to Unix seconds, the unit of time_t in the shadow_time
                    // messages.
                    long TimeT(DateTime t) => (long)(t - new DateTime(1970, 1, 1)).TotalSeconds;
                    // The time slider counts seconds of the day: 15 * 3600 = 54000 is 15:00.
                    page.shadowTimeSlider.value = 15 * 3600;
                    Assert.Equal(TimeT(new DateTime(2021, 6, 21, 15, 0, 0)), sketchup.Next("shadow_time").GetProperty("time_t").GetInt64());
                    Assert.Equal("15:00", page.shadowTimeSlider.GetComponentInChildren<Text>().text);
                    page.shadowDateSlider.value = 365;                      // past the end of 2021: Dec 31
                    Assert.Equal(TimeT(new DateTime(2021, 12, 31, 15, 0, 0)), sketchup.Next("shadow_time").GetProperty("time_t").GetInt64());
                    Assert.Equal("dec.31", page.shadowDateSlider.GetComponentInChildren<Text>().text);

                    // The toggles' starting states depend on saved prefs, so they are read first;
                    // each toggle is clicked twice to end where it began.
                    bool frames = page.groupsFrameToggle.isOn, labels = page.textLabelsToggle.isOn;
                    Click(page.groupsFrameToggle);
                    Click(page.textLabelsToggle);
                    // Each toggle saves "1" when turned on and "0" when turned off.
                    Assert.Equal((frames ? "0" : "1", labels ? "0" : "1"),
                                 (PlayerPrefs.GetString("unity_groups_frame"), PlayerPrefs.GetString("unity_text_labels")));
                    Assert.Equal(!frames, SceneLoader.Get<Model>().frameAroundGroups);
                    Assert.Equal((!frames, !labels), (SettingsRendering.GetOptionGroupsFrame(), SettingsRendering.GetOptionTextLabels()));
                    Click(page.groupsFrameToggle);
                    Click(page.textLabelsToggle);
                    Assert.Equal((frames, labels), (SettingsRendering.GetOptionGroupsFrame(), SettingsRendering.GetOptionTextLabels()));
                }
            }
            finally
            {
                // Clears the shadow time set above even when an assertion fails.
                SettingsRendering.ClearShadowTime();
                if (dlg != null)
                    dlg.GetComponent<PopupDialog>().DoCloseDialog();
                PlayerLoop.RunFrame();
            }
        }

        [Fact]
        public void Microphone_page_plays_my_voice_back_late_and_frees_the_microphone_when_left()
        {
            SceneFixture.EnsureStarted();
            var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
            try
            {
                PlayerLoop.RunFrame();
                Click(ButtonAt(dlg, "Canvas/Tabs/Microphone"));
                var page = dlg.GetComponentInChildren<SettingsMicrophone>();
                // The page shows Loading... first; two frames later it shows the instructions.
                Assert.Equal("Loading...", page.helpText.text);
                PlayerLoop.RunFrames(2);
                Assert.Equal("Talk; you should hear\nyour own voice.", page.helpText.text);
                // Null asks Unity about the default microphone.
                Assert.True(Microphone.IsRecording(null));

                // the own voice comes back about 1.44 s late
                var playback = page.GetComponent<AudioSource>();
                // Silent after 80 frames and playing by 90, because the playback starts only after
                // the delay.
                PlayerLoop.RunFrames(80);
                Assert.False(playback.isPlaying);
                PlayerLoop.RunFrames(10);
                Assert.True(playback.isPlaying);
                Assert.Equal("Microphone", playback.clip.name);

                // another page: the microphone is closed
                Click(ButtonAt(dlg, "Canvas/Tabs/Options"));
                // Leaving the page stops both the recording and the playback.
                Assert.False(Microphone.IsRecording(null));
                Assert.False(playback.isPlaying);
            }
            finally
            {
                dlg.GetComponent<PopupDialog>().DoCloseDialog();
                PlayerLoop.RunFrame();
            }
        }

        [Fact]
        public void Options_page_saves_each_option_and_shows_it_again_when_reopened()
        {
            SceneFixture.EnsureStarted();
            var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
            PlayerLoop.RunFrame();
            Click(ButtonAt(dlg, "Canvas/Tabs/Options"));
            var page = dlg.GetComponentInChildren<SettingsOptions>();
            Assert.True(page.gameObject.activeSelf);
            // Only the Options page is active; GetComponentInChildren(true) also finds the
            // inactive Scenes page.
            Assert.False(dlg.GetComponentInChildren<SettingsScenes>(true).gameObject.activeSelf);

            // continuous movement: on until the welcome notice is acknowledged
            string movement = PlayerPrefs.GetString("unity_continuous_movement", "");
            bool moving = page.toolboxContinuousMovement.isOn;
            Assert.Equal(movement != "0", moving);
            Click(page.toolboxContinuousMovement);
            Assert.Equal(moving ? "0" : "1", PlayerPrefs.GetString("unity_continuous_movement"));
            Assert.Equal(!moving, SettingsOptions.GetContinuousMovementOption());

            // Value 15 at 5 % per step is 75 %, read back as 0.75; 20 is 100 %, used below to go
            // back.
            page.toolboxSizeSlider.value = 15;                  // 5 % steps
            Assert.Equal("75%", page.toolboxSizeText.text);
            Assert.Equal(0.75f, SettingsOptions.GetToolboxSize());
            Click(page.toolboxFixedToggle);
            Click(page.toolboxShowAllTools);
            // Quality 0 turns shadows off and is saved under unity_quality1 as "0".
            page.qualitySlider.value = 0;
            // Back-face toggle 2 is saved as "2" and read as Hidden; toggle 1, clicked later, is
            // Darker.
            Click(page.backFaceToggles[2]);
            Assert.Equal(("75", "1", "1", "0", "2"),
                         (PlayerPrefs.GetString("unity_toolbox_size"), PlayerPrefs.GetString("unity_toolbox_fixed"),
                          PlayerPrefs.GetString("unity_show_all_tools"), PlayerPrefs.GetString("unity_quality1"),
                          PlayerPrefs.GetString("unity_default_back_face_mat")));
            Assert.True(SettingsOptions.GetToolboxFixed());
            Assert.True(SettingsOptions.GetShowAllToolsOption());
            Assert.False(SettingsOptions.ShadowsAreEnabled());
            Assert.Equal(SettingsOptions.DefaultBackFaceMat.Hidden, SettingsOptions.GetDefaultBackFaceOption());
            dlg.GetComponent<PopupDialog>().DoCloseDialog();
            PlayerLoop.RunFrame();

            // opened again: on the Options page, showing the saved options
            dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
            // The reopened dialog shows the Options page at once, with the slider, label, quality
            // and toggles read back from the prefs.
            PlayerLoop.RunFrame();
            page = dlg.GetComponentInChildren<SettingsOptions>();
            Assert.NotNull(page);
            Assert.Equal((15f, "75%", 0f), (page.toolboxSizeSlider.value, page.toolboxSizeText.text, page.qualitySlider.value));
            Assert.Equal(new[] { false, false, true }, page.backFaceToggles.Select(t => t.isOn));
            Assert.True(page.toolboxFixedToggle.isOn);
            Assert.Equal(!moving, page.toolboxContinuousMovement.isOn);

            // back to the defaults, through the page
            page.toolboxSizeSlider.value = 20;
            Click(page.toolboxFixedToggle);
            Click(page.toolboxShowAllTools);
            page.qualitySlider.value = 1;
            Click(page.backFaceToggles[1]);
            Click(page.toolboxContinuousMovement);
            Assert.Equal(1f, SettingsOptions.GetToolboxSize());
            Assert.True(SettingsOptions.ShadowsAreEnabled());
            Assert.Equal(SettingsOptions.DefaultBackFaceMat.Darker, SettingsOptions.GetDefaultBackFaceOption());
            Assert.Equal(moving, SettingsOptions.GetContinuousMovementOption());
            dlg.GetComponent<PopupDialog>().DoCloseDialog();
            PlayerLoop.RunFrame();
        }

        [Fact]
        public void MessageBox_in_front_of_the_head_answers_through_its_buttons()
        {
            SceneFixture.EnsureStarted();
            var answers = new List<bool>();
            // A Yes/No/Cancel box whose callback receives the answer; the open box is then found
            // through PopupDialogsContainer.
            MessageBoxDialog.OpenInToolbar("Delete?", MessageBoxDialog.RED, "Really?", (ctrl, yes) => answers.Add(yes));
            var box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.True(MessageBoxDialog.IsMessageBoxVisible);
            Assert.Equal(("Delete?", "Really?"), (box.titleText.text, box.contentText.text));
            Assert.Equal(MessageBoxDialog.RED, box.titleCube.material.color);
            Assert.Equal((false, true, false), (box.OKButton.activeSelf, box.YesNoCancelButtons.activeSelf, box.OKCancelButtons.activeSelf));
            // 0.51 m ahead of the head, 0.15 m lower (the canvas 3 cm in front of that point)
            Transform head = BaroqueUI.Baroque.GetHeadTransform();
            Vector3 fwd = head.forward;
            // The vertical part of the look is clamped to ±0.2 before normalising, so looking far
            // up or down still places the box near eye level; the 5 cm tolerance covers the canvas
            // offset.
            fwd.y = Mathf.Clamp(fwd.y, -0.2f, 0.2f);
            Vector3 expected = head.position + fwd.normalized * 0.51f + Vector3.down * 0.15f;
            Assert.True(Vector3.Distance(expected, box.transform.position) < 0.05f, box.transform.position.ToString());

            Click(ButtonAt(box, "Canvas/YesNoCancel/No"));
            Assert.False(MessageBoxDialog.IsMessageBoxVisible);
            Assert.Empty(answers);                    // called back in the next frame
            PlayerLoop.RunFrame();
            Assert.Equal(new[] { false }, answers);

            // OK / Cancel with a text for OK: Cancel closes without an answer, OK answers
            int oks = 0;
            // Cancel in the first round, OK in the second: after each round, oks equals the round
            // number, 0 then 1.
            for (int i = 0; i < 2; i++)
            {
                // force_ok_text_with_cancel shows the OK/Cancel pair and relabels OK.
                MessageBoxDialog.OpenInToolbar("Save", MessageBoxDialog.BLACK, "Save it?", click_ok: ctrl => oks++,
                                               force_ok_text_with_cancel: "Got it!");
                box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
                Assert.Equal((false, false, true), (box.OKButton.activeSelf, box.YesNoCancelButtons.activeSelf, box.OKCancelButtons.activeSelf));
                Assert.Equal("Got it!", box.OKCancelButtons.GetComponentInChildren<Text>().text);
                Click(ButtonAt(box, i == 0 ? "Canvas/OKCancel/Cancel" : "Canvas/OKCancel/OK"));
                PlayerLoop.RunFrame();
                Assert.False(MessageBoxDialog.IsMessageBoxVisible);
                Assert.Equal(i, oks);
            }

            // a plain message: only OK, which closes it
            MessageBoxDialog.OpenMessageBoxDialog(null, "Error", MessageBoxDialog.RED, "Failed");
            box = PopupDialogsContainer.GetDialog<MessageBoxDialog>();
            Assert.Equal((true, false, false), (box.OKButton.activeSelf, box.YesNoCancelButtons.activeSelf, box.OKCancelButtons.activeSelf));
            Click(box.OKButton.GetComponent<Button>());
            Assert.False(MessageBoxDialog.IsMessageBoxVisible);
            // Also keeps the next test from meeting the helper object.
            PlayerLoop.RunFrames(60);     // the placement helper object goes after 1 s
        }

        [Fact]
        public void DistanceKeypad_gives_the_typed_operation_and_unit_in_metres()
        {
            SceneFixture.EnsureStarted();
            var model = SceneLoader.Get<Model>();
            var format = model.length_format;
            model.SetConfig("length_format", new[] { 0.0 });        // as SketchUp's "setconfig": decimal, metres
            try
            {
                var got = new List<(char, double)>();
                // Opens the keypad with 1f and the given distance, runs a frame and returns it;
                // each confirmed value is appended to got as (operation, metres).
                DistanceKeypad Open(double distance)
                {
                    DistanceKeypad.OpenKeypad(null, 1f, distance, (op, value) => got.Add((op, value)));
                    PlayerLoop.RunFrame();
                    return PopupDialogsContainer.GetDialog<DistanceKeypad>();
                }

                // prefilled with the distance (metres in a decimal model), the unit column shown
                var pad = Open(1.25);
                Assert.Equal("1.25", pad.inputField.text);
                Assert.True(PopupDialog.temporary_dialog != null);
                pad.inputField.text = "2.5.0";                 // a second point is dropped
                Assert.Equal("2.50", pad.inputField.text);
                Assert.True(pad.typingColumn.activeSelf);
                Assert.False(pad.operationColumn.activeSelf);
                // The Mm button reads 2.50 as millimetres, 2.5 / 1000 = 0.0025 m, with ' ' for no
                // operation, and it closes the keypad.
                Click(ButtonAt(pad, "Canvas/Typing/Mm"));
                Assert.Equal(new[] { (' ', 0.0025) }, got);
                Assert.Null(PopupDialogsContainer.GetDialog<DistanceKeypad>());

                // emptied: the operations; "*" then a number without unit
                pad = Open(1);
                // An empty field shows the operation column instead of the units.
                pad.inputField.text = "";
                Assert.True(pad.operationColumn.activeSelf);
                Click(ButtonAt(pad, "Canvas/Operations/Mul"));
                Assert.Equal("*", pad.inputField.text);
                pad.inputField.text = "*3";
                Assert.True(pad.typingColumnNoUnit.activeSelf);
                // A multiplier has no unit and is passed on as typed, 3.
                Click(ButtonAt(pad, "Canvas/TypingNoUnit/OK"));
                Assert.Equal(('*', 3.0), got[1]);

                // feet and inches, subtracted
                pad = Open(1);
                Click(ButtonAt(pad, "Canvas/Operations/Sub"));
                // 5 feet 6 inches is 5 * 12 + 6 = 66 inches, and 66 * 0.0254 = 1.6764 m, with '-'
                // as the operation.
                pad.inputField.text = "-5'6";
                Click(ButtonAt(pad, "Canvas/TypingNoUnit/OK"));
                Assert.Equal('-', got[2].Item1);
                Assert.Equal(66 * 0.0254, got[2].Item2, 9);

                // not a number: nothing, and the keypad stays open
                pad = Open(1);
                pad.inputField.text = "abc";
                Click(ButtonAt(pad, "Canvas/Typing/M"));
                Assert.Equal(3, got.Count);
                Assert.NotNull(PopupDialogsContainer.GetDialog<DistanceKeypad>());
                // Closed by hand, since a value that fails to parse leaves the keypad open.
                DistanceKeypad.CloseKeypad();
                Assert.Null(PopupDialogsContainer.GetDialog<DistanceKeypad>());

                // a model in inches: the inch button
                model.SetConfig("length_format", new[] { 3.0 });
                // length_format 3 shows the inches column; 12 inches is 12 * 0.0254 = 0.3048 m.
                pad = Open(1);
                pad.inputField.text = "12";
                Assert.True(pad.typingColumnInches.activeSelf);
                Click(ButtonAt(pad, "Canvas/TypingInches/Inches"));
                Assert.Equal(' ', got[3].Item1);
                Assert.Equal(12 * 0.0254, got[3].Item2, 9);
            }
            finally
            {
                DistanceKeypad.CloseKeypad();
                // The saved format goes back as a one-element array, the form SetConfig takes.
                model.SetConfig("length_format", new double[] { (int)format });
                PlayerLoop.RunFrame();
            }
        }

        [Fact]
        public void LocalFilesSkmReader_lists_the_folders_with_skm_files_and_reads_their_thumbnails()
        {
            string root = Path.Combine(Path.GetTempPath(), "vrsketch-skm-" + System.Guid.NewGuid().ToString("N"));
            // Wood gets a real .skm and a broken one; Empty gets no .skm at all and must not be
            // listed.
            string wood = Path.Combine(root, "Materials", "Wood"), empty = Path.Combine(root, "Materials", "Empty");
            Directory.CreateDirectory(wood);
            Directory.CreateDirectory(empty);
            try
            {
                var png = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 };
                // The .skm is written as a zip archive whose doc_thumbnail.png entry is the
                // thumbnail the reader returns.
                using (var zip = new ZipOutputStream(File.Create(Path.Combine(wood, "Oak.skm"))))
                {
                    zip.PutNextEntry(new ZipEntry("document.xml"));
                    zip.Write(new byte[] { 1 }, 0, 1);
                    zip.PutNextEntry(new ZipEntry("doc_thumbnail.png"));
                    zip.Write(png, 0, png.Length);
                }
                // Not a zip, and its extension is upper-case, yet it is still listed.
                File.WriteAllText(Path.Combine(wood, "Broken.SKM"), "not a zip");
                File.WriteAllText(Path.Combine(empty, "readme.txt"), "");

                // The same root given twice still yields "Wood" once.
                LocalFilesSkmReader.Initialize(new[] { root, root });
                var reader = new LocalFilesSkmReader();
                // The test pumps the enumerator itself, 1 ms apart, for up to 5000 steps until it
                // ends.
                var waiting = reader.LoadAndWaitDirectoryNames().GetEnumerator();
                for (int i = 0; i < 5000 && waiting.MoveNext(); i++)
                    System.Threading.Thread.Sleep(1);
                Assert.Equal(new[] { "Wood" }, reader.GetSkmDirNames());
                var files = reader.GetSkmFiles(0).OrderBy(f => f).ToList();
                Assert.Equal(new[] { "Broken.SKM", "Oak.skm" }, files.Select(Path.GetFileName));

                // One PendingLoading per file, with its private filepath filled in through
                // reflection.
                var pending = files.Select(f => new MaterialSkmContent.PendingLoading()).ToList();
                var filepath = typeof(MaterialSkmContent.PendingLoading).GetField("filepath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                var bytes = typeof(MaterialSkmContent.PendingLoading).GetField("bytes", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                for (int i = 0; i < files.Count; i++)
                    filepath.SetValue(pending[i], files[i]);
                reader.TriggerLoadThumbnails(pending);
                // bytes is read under a lock on the pending object, since the loading fills it in
                // the background.
                byte[] Bytes(int i) { lock (pending[i]) return (byte[])bytes.GetValue(pending[i]); }
                for (int i = 0; i < 5000 && Bytes(1) == null; i++)
                    System.Threading.Thread.Sleep(1);
                Assert.Empty(Bytes(0));              // a broken file: no thumbnail
                Assert.Equal(png, Bytes(1));
            }
            finally
            {
                // Resets the static search roots before the folder is deleted.
                LocalFilesSkmReader.Initialize(null);
                Directory.Delete(root, true);
            }
        }
    }
}
