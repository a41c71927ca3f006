/*
 * Runs the app's dialogs and tools against a scripted peer on the edit link. A shared fixture
 * feeds in a small model, then each test moves the right hand anchor and fakes the controller's
 * trigger and stick, so the app's own input handling reaches the dialogs. Job saves the tool, hand
 * pose and selected material, runs the test body while gathering every JSON message the app sends,
 * and puts everything back in a finally block. Tests then check the gathered messages with Op,
 * which demands that each command appear exactly once, or they check the scene itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using BaroqueUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRSketch4.Dialog;
using Xunit;

namespace VRSketch4.Tests
{
    // The materials dialog, the settings dialog's components and layers, the paint bucket with a textured
    // material and the animation tool's boxes, with the right controller moved into the dialogs (PopupDialogTool)
    // and a model from SketchUp: a floor, an animated group, a textured material, many layers, a component.
    public class DialogDrawJobsTests : IClassFixture<DialogDrawJobsTests.ModelFromSketchUp>
    {
        /// <summary>
        /// Entity ids in the model that the fixture sends: FLOOR is the 1 m face, GROUP the
        /// instance and GROUP_CDEF its definition. GROUP_CDEF is also the id the components list
        /// gives "Table", so the placement test expects it back as a string.
        /// </summary>
        const int FLOOR = 100, GROUP = 200, GROUP_CDEF = 50;

        // the SketchUp end of EditingToolsJobsTests, sending this model instead of its floor
        public sealed class ModelFromSketchUp : IDisposable
        {
            /// <summary>
            /// One peer serves the whole test class. xUnit builds this fixture once before the
            /// first test and disposes it after the last, so every test sees the same loaded model
            /// and must leave the scene as it found it (see Job).
            /// </summary>
            public readonly EditingToolsJobsTests.SketchUpWithFloor su = new EditingToolsJobsTests.SketchUpWithFloor();

            /// <summary>
            /// Sends the messages in the order of a fresh load: clear, materials, an update with
            /// the two entity lists, completion, config, layers and components. It then pumps
            /// frames until the app has swapped in new geometry and activated its tools.
            /// </summary>
            public ModelFromSketchUp()
            {
                var model = SceneLoader.Get<Model>();
                // The geometry object from before loading; a different object afterwards is the
                // sign that the new model arrived.
                var old_geometry = model.geometry;
                double[] identity = { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
                Send("clearmodel", new { transform = new double[6], v = new double[] { 1, 0, 24 }, id = 150100 });
                Send("materials", new { names = new[] { "Roof", "Brick" }, transform = identity });
                Send("material", new { id = 0, name = "Roof", names = new[] { "Roof", "" }, v = new double[] { 0x70645A, 1, 39.37, 39.37, 0 } });
                // textured (flags 1): the second name is the texture's file
                Send("material", new { id = 1, name = "Brick", names = new[] { "Brick", "brick.png" }, v = new double[] { 0x3C50A0, 1, 39.37, 39.37, 1 } });
                // id_list names the two entity lists that follow: 0 for the top level and
                // GROUP_CDEF for the group's definition, matching the ids of the two setentities
                // messages.
                Send("start_update", new { transform = identity, id_list = new[] { 0, GROUP_CDEF }, v = new double[0], history = new string[0], undone_ops = 0 });
                // the floor, 1 m square at the origin; a group moved by 3 m, turning 0 to 90 degrees around Z (variable 5)
                Send("setentities", new { id = 0, transform = new double[] { 0, 0, 0, 200, 40, 20 }, v = new double[] { 0 } },
                     new GeometryQueriesTests.Entities().Face(FLOOR, V(0, 1, 0), Square(1)).Instance(GROUP, GROUP_CDEF, V(3, 0, 0), 5, 0, 0, 90).Bytes());
                // The definition's own content is a 0.5 m face with id 300, which the instance
                // GROUP places 3 m along X.
                Send("setentities", new { id = GROUP_CDEF, transform = new double[] { 0, 0, 0, 20, 20, 0 }, v = new double[] { 0 } },
                     new GeometryQueriesTests.Entities().Face(300, V(0, 1, 0), Square(0.5)).Bytes());
                Send("modelcomplete", new { v = new double[] { 0 } });
                Send("texturescomplete", new { names = new string[0] });
                Send("setconfig", new { name = "allowed_actions", v = Enumerable.Repeat(1.0, 12).ToArray() });
                // Twenty-five layers, "Layer0" then "Floor 01" to "Floor 24" from the two-digit
                // format, so the settings list is long enough to scroll. The scroll test relies on
                // these names.
                Send("layers", new { names = Enumerable.Range(0, 25).Select(i => i == 0 ? "Layer0" : $"Floor {i:00}").ToArray(),
                                     id_list = Enumerable.Repeat(1, 25).ToArray(), v = new double[] { 0 } });
                Send("components", new { names = new[] { "Table" }, id_list = new[] { GROUP_CDEF }, v = new double[] { 0, 0, 0, 20, 20, 0, 0, 0, 0 } });
                var tsel = SceneLoader.Get<ToolSelectionUI>();
                // Runs up to 1000 frames and stops early once the model is in, the tools are
                // active and the menu may show. The assertion after the loop reports a load that
                // never finished.
                for (int i = 0; i < 1000 && !(model.geometry != old_geometry && tsel.tools_activated && tsel.CanShowMenuNow()); i++)
                    su.Frames(1);
                Assert.True(model.geometry != old_geometry && tsel.tools_activated, "the model did not load");
                su.Frames(30);
            }

            static Vector3d V(double x, double y, double z) => new Vector3d(x, y, z);
            static Vector3d[] Square(double size) => new[] { V(0, 0, 0), V(size, 0, 0), V(size, 0, size), V(0, 0, size) };

            /// <summary>
            /// Adds the command name to the serialized fields and passes the optional raw bytes,
            /// such as the packed entity lists, along with the JSON.
            /// </summary>
            public void Send(string cmd, object fields, byte[] raw = null)
            {
                var o = JsonSerializer.SerializeToNode(fields).AsObject();
                o["cmd"] = cmd;
                su.Send(o, raw);
            }

            /// <summary>
            /// Closes the peer, then waits up to 500 frames, each followed by a 1 ms sleep, for the
            /// app to see the link closed before the fixture is gone.
            /// </summary>
            public void Dispose()
            {
                su.Dispose();
                var conn = SceneLoader.Get<NetworkConn>();
                for (int i = 0; i < 500 && conn.IsConnectedForEdits(); i++)      // the app saw the end of the link
                {
                    PlayerLoop.RunFrame();
                    System.Threading.Thread.Sleep(1);
                }
            }
        }

        readonly EditingToolsJobsTests.SketchUpWithFloor su;
        /// <summary>
        /// These fields are read once per test, because xUnit builds a new instance of the test
        /// class for each test, unlike the fixture.
        /// </summary>
        readonly Materials materials = SceneLoader.Get<Model>().materials;
        readonly ToolSelectionUI tsel = SceneLoader.Get<ToolSelectionUI>();
        readonly Controller right = Baroque.GetControllers()[1];
        /// <summary>
        /// Moving this transform is how the tests point the right controller; Job restores its
        /// pose.
        /// </summary>
        readonly Transform hand = UnityEngine.Object.FindObjectOfType<OVRCameraRig>().rightHandAnchor;

        public DialogDrawJobsTests(ModelFromSketchUp sketchup) { su = sketchup.su; }

        // what the app sent to SketchUp during 'act', then the scene put back: the dialogs closed, the hand, the
        // buttons, the right controller's tool and the material of the bucket as they were
        List<JsonObject> Job(Action<List<JsonObject>> act)
        {
            // Saves what the body may change. The dialogs open now are remembered, so only the
            // ones the body opened get closed afterwards.
            var (tool, position, rotation, material) = (tsel.GetGrayTool(right), hand.position, hand.rotation, materials.GetSelectedMaterial());
            var dialogs = UnityEngine.Object.FindObjectsOfType<PopupDialog>();
            var got = new List<JsonObject>();
            try
            {
                act(got);
                return got;
            }
            finally
            {
                // The restore runs even when an assertion in act throws, so a failing test does
                // not leave dialogs, input or tool changed for the next test on the shared model.
                foreach (var dlg in UnityEngine.Object.FindObjectsOfType<PopupDialog>().Except(dialogs))
                    dlg.DoCloseDialog();
                // Clears the faked trigger and stick state set through OVRInput, so the frames
                // below run without it.
                OVRInput.Reset();
                tsel.ToolCancel();
                hand.SetPositionAndRotation(position, rotation);
                su.Frames(3);
                tsel.ChangeSelectedTool(right, tool);
                materials.SetSelectedMaterial(material, null);
                su.Frames(3);
            }
        }

        /// <summary>
        /// su.Frames returns the outgoing messages of the frames it runs; only their JSON is kept,
        /// in order, and settle is passed straight through.
        /// </summary>
        void Frames(List<JsonObject> got, int n, bool settle = false) => got.AddRange(su.Frames(n, settle).Select(m => m.json));

        // the trigger pressed and released where the hand is
        void Trigger(List<JsonObject> got)
        {
            // Three frames before the press, three while it is held and five after, so the press
            // and the release fall in separate frames.
            Frames(got, 3);
            OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch, true);
            Frames(got, 3);
            OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch, false);
            Frames(got, 5);
        }

        // the right stick held up (y > 0) or down for 'frames', then let go
        void Stick(List<JsonObject> got, float y, int frames)
        {
            // The axis is held for the given number of frames, then centred, with two frames to
            // take the release. For example, y = -1 for 30 frames scrolls the layers list down.
            OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch, new Vector2(0, y));
            Frames(got, frames);
            OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, OVRInput.Controller.RTouch, Vector2.zero);
            Frames(got, 2);
        }

        // the EventSystem's click on a menu item or a key
        static void Click(Component c)
        {
            // Fails at once with the item's name when it is greyed, rather than clicking something
            // the user could not. Only handlers on this object are called, not those on its
            // parents.
            Assert.True(c.GetComponent<Selectable>().interactable, c.name + " is greyed");
            foreach (var h in c.GetComponents<IPointerClickHandler>())
                h.OnPointerClick(new PointerEventData());
        }

        /// <summary>
        /// Single throws unless exactly one message has this command, so each use also checks that
        /// the app sent it once.
        /// </summary>
        static JsonObject Op(List<JsonObject> got, string cmd) => got.Single(o => (string)o["cmd"] == cmd);

        // the sphere of a material in the materials dialog (the default material first)
        Transform Sphere(string name)
        {
            // A sphere's materialIndex is the material's position in GetAllModelMaterials(false),
            // so the index is taken from that same array.
            int index = Array.IndexOf(materials.GetAllModelMaterials(false), materials.GetSourceMaterialByName(name));
            var content = PopupDialogsContainer.GetDialog<MaterialsDialog>().spheresContent;
            return content.GetComponentsInChildren<MaterialSphere>().Single(s => s.materialIndex == index).transform;
        }

        // the knob beside the highlighted sphere: its menu
        PopupMenu KnobMenu(List<JsonObject> got, string sphere)
        {
            hand.position = Sphere(sphere).position - 0.1f * Sphere(sphere).forward;      // out of the dialog, then on the sphere
            Frames(got, 3);
            hand.position = Sphere(sphere).position;
            Frames(got, 3);
            // The highlighted sphere shows its Name text. Checking it confirms the hover reached
            // this sphere before the knob beside it is pressed.
            var highlight = Sphere(sphere).GetComponentsInChildren<Text>().Single(t => t.name == "Name");
            Assert.Equal(sphere, highlight.text);
            hand.position = highlight.transform.parent.Find("Knob").position;
            Trigger(got);
            return UnityEngine.Object.FindObjectOfType<PopupMenu>();
        }

        [Fact]
        public void Materials_dialog_takes_a_material_then_copies_and_renames_it_from_its_knob_menu()
        {
            // Picks "Brick" by triggering on its sphere, copies it through its knob menu, then
            // renames it through the keypad.
            var got = Job(got =>
            {
                PopupDialogsContainer.OpenDialog<MaterialsDialog>(right);
                Frames(got, 3);
                hand.position = Sphere("Brick").position;
                Trigger(got);
                Assert.Equal("Brick", materials.GetSelectedMaterial().name);

                var menu = KnobMenu(got, "Brick");
                foreach (var item in new[] { "delete material", "rename...", "load texture...", "add to quick palette" })
                    Assert.True(menu.transform.Find(item).GetComponent<Button>().interactable, item);   // a textured model material
                Click(menu.transform.Find("copy material"));
                Frames(got, 5, settle: true);

                // The knob menu is opened again from the sphere; its rename item opens the
                // TextKeypad filled with the current name.
                Click(KnobMenu(got, "Brick").transform.Find("rename..."));
                Frames(got, 3);
                var keypad = PopupDialogsContainer.GetDialog<TextKeypad>();
                Assert.Equal("Brick", keypad.inputField.text);
                keypad.inputField.text = "Old brick";
                Click(keypad.keysRoot.Find("Enter"));
                Frames(got, 5, settle: true);
            });
            // Each edit goes out as its own edit_ command followed by an edit_apply, and the apply
            // names come in the order of the edits.
            Assert.Equal("Brick", (string)Op(got, "edit_new_material")["name"]);
            Assert.Equal(("Brick", "Old brick"), ((string)Op(got, "edit_rename_material")["name"], (string)Op(got, "edit_rename_material")["new_display_name"]));
            Assert.Equal(new[] { "Create Material", "Rename Material" }, got.Where(o => (string)o["cmd"] == "edit_apply").Select(o => (string)o["name"]));
        }

        [Fact]
        public void Bucket_picks_a_material_in_the_materials_dialog_from_afar()
        {
            Job(got =>
            {
                // With the bucket selected, the dialog is reached by the laser from a distance
                // instead of by the hand's touch.
                tsel.ChangeSelectedTool(right, ToolBase.FindTool<T_Bucket>().GetComponent<GrayTool>());
                var dlg = PopupDialogsContainer.OpenDialog<MaterialsDialog>(right);
                Frames(got, 3);
                hand.rotation = dlg.transform.rotation;                 // the laser straight at the dialog
                // Standing 0.25 m back from the Roof sphere along the dialog's normal, with the
                // hand turned like the dialog, puts the laser through that sphere.
                hand.position = Sphere("Roof").position - 0.25f * dlg.transform.forward;
                for (int i = 0; i < 3000 && right.hints[0] != "select material"; i++)     // the laser's target is found by a thread
                    Frames(got, 1);
                Assert.Equal("select material", right.hints[0]);
                Trigger(got);
                Assert.Equal("Roof", materials.GetSelectedMaterial().name);
            });
        }

        [Fact]
        public void Components_page_places_the_component_pressed_in_its_list()
        {
            var got = Job(got =>
            {
                // Opens the settings dialog and switches to the components page. A trigger on the
                // "Table" row makes the tool place it, as the hint shows, and a second trigger
                // away from the dialog drops it.
                var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(right);
                Frames(got, 3);
                var page = dlg.ActivatePage<SettingsComponents>();
                Frames(got, 3);
                hand.position = page.contentRtr.GetComponentsInChildren<Text>().Single(t => t.text == "Table").transform.position;
                Trigger(got);
                Assert.Equal("place 'Table'", right.hints[0]);
                hand.position -= 0.3f * dlg.transform.forward;         // out of the dialog, where the table goes
                Trigger(got);
                Frames(got, 5, settle: true);
            });
            var place = Op(got, "edit_place_model");
            // The place command carries the component's definition id as a string, here "50".
            Assert.Equal(("component", GROUP_CDEF.ToString()), ((string)place["source"], (string)place["id"]));
            Assert.Equal("Place Model", (string)Op(got, "edit_apply")["name"]);
        }

        [Fact]
        public void Bucket_paints_with_a_textured_model_material_by_its_own_index()
        {
            var got = Job(got =>
            {
                // The material is set on the bucket directly rather than through a dialog, and the
                // laser is aimed at the middle of the floor.
                var bucket = ToolBase.FindTool<T_Bucket>();
                tsel.ChangeSelectedTool(right, bucket.GetComponent<GrayTool>());
                bucket.ActionTakeMaterial(materials.GetSourceMaterialByName("Brick"));
                hand.rotation = Quaternion.Euler(90, 0, 0);             // the laser points down, at the floor
                // (0.5, 0, 0.5) in model space is the centre of the 1 m floor square, whose
                // corners run from 0 to 1 in X and Z; the hand is 0.6 m above it.
                hand.position = SceneLoader.Get<Model>().transform.TransformPoint(new Vector3(0.5f, 0, 0.5f)) + 0.6f * Vector3.up;
                // Runs up to 1000 frames until the laser's target shows as a paintable face.
                for (int i = 0; i < 1000 && right.hints[0] != "paint face"; i++)
                    Frames(got, 1);
                Trigger(got);
                Frames(got, 5, settle: true);
            });
            // The face under the laser must be the floor, identified by its entity id.
            Assert.Equal(FLOOR, (int)Op(got, "edit_pick_face")["id"]);
            var paint = Op(got, "edit_paint");
            Assert.Equal(1, (int)paint["matid"]);                       // "Brick", not -3 with the file of a library material
            Assert.Null(paint["matextfile"]);
        }

        [Fact]
        public void Stick_scrolls_the_long_layers_list_under_the_controller()
        {
            Job(got =>
            {
                tsel.ChangeSelectedTool(right, ToolBase.FindTool<T_Teleport>().GetComponent<GrayTool>());     // whose stick turns and walks
                var user = SceneLoader.Get<Model>().transform.localToWorldMatrix;
                var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(right);
                Frames(got, 3);
                var page = dlg.ActivatePage<SettingsLayers>();
                Frames(got, 3);
                var list = page.contentRtr.GetComponentInParent<ScrollRect>();
                // the row under the controller shows its knob
                string Row() => Enumerable.Range(0, page.contentRtr.childCount).Select(page.contentRtr.GetChild).Single(row => row.Find("Knob")?.gameObject.activeSelf == true).GetComponentInChildren<Text>().text;
                // With the hand at the list's centre, the row under it is "Floor 03" while the
                // list is still at its top.
                hand.position = list.transform.position;
                Frames(got, 3);
                Assert.Equal("Floor 03", Row());
                // ScrollRect's verticalNormalizedPosition is 1 at the top and 0 at the bottom.
                Assert.Equal(1f, list.verticalNormalizedPosition, 4);
                Stick(got, -1, 30);                                        // down for half a second: 20 cm of the list
                Assert.Equal("Floor 08", Row());
                Assert.InRange(list.verticalNormalizedPosition, 0.6f, 0.8f);
                // Ninety frames up is more than the thirty frames down, so the list reaches its
                // top and stays there.
                Stick(got, 1, 90);                                         // up, back to the top
                Assert.Equal("Floor 03", Row());
                Assert.Equal(1f, list.verticalNormalizedPosition, 4);
                Assert.Equal(user, SceneLoader.Get<Model>().transform.localToWorldMatrix);     // in the dialog, the stick only scrolls
            });
        }

        [Fact]
        public void File_dialog_in_front_of_the_settings_dialog_takes_the_controller_s_stick_and_trigger()
        {
            var got = Job(got =>
            {
                var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(right);
                Frames(got, 3);
                hand.position = dlg.ActivatePage<SettingsRendering>().transform.Find("SkyboxImage").position;
                Trigger(got);                                           // "Skybox image": the file dialog, 3 cm in front
                // Op only checks that the app asked for a listing; the reply below is sent by the
                // test.
                Op(got, "list_files");
                // Fourteen entries, sky01 to sky14, each a triple of an empty string, a full path
                // and a file name.
                var names = Enumerable.Range(1, 14).SelectMany(i => new[] { "", $"/pictures/sky{i:00}.png", $"sky{i:00}.png" }).ToArray();
                su.Send(JsonSerializer.SerializeToNode(new { cmd = "list_files", history = new[] { "c", "/pictures", "pictures" }, names }).AsObject());
                Frames(got, 5);
                var files = PopupDialogsContainer.GetDialog<FileOpenDialog>().filesRtr.GetComponentInParent<ScrollRect>();
                hand.position = files.transform.position;               // within 3.5 cm of both dialogs
                Frames(got, 3);
                // The stick must scroll the file dialog, not the settings dialog behind it, for
                // the trigger to land on a lower row.
                Stick(got, -1, 60);
                Trigger(got);
            });
            Assert.Equal("skybox:/pictures/sky07.png", (string)Op(got, "get_file")["name"]);       // a lower row, not sky02
        }

        [Fact]
        public void Animation_tool_draws_the_box_around_the_clickable_group()
        {
            Job(got =>
            {
                tsel.ChangeSelectedTool(right, ToolBase.FindTool<T_Animation>().GetComponent<GrayTool>());
                List<(Mesh mesh, Material material, int count, bool instanced)> boxes = null;
                for (int i = 0; i < 3000 && boxes?.Count > 0 != true; i++)     // the clickable groups are found by a thread
                {
                    Frames(got, 1);
                    // The boxes are the draws recorded in Graphics.drawnInFrame whose material is
                    // named cubeMaterial.
                    boxes = Graphics.drawnInFrame.Where(d => d.material?.name == "cubeMaterial").ToList();
                }
                Assert.NotEmpty(boxes);
                // Each box must be drawn with the tool's own cubeMesh.
                Assert.All(boxes, d => Assert.Same(ToolBase.FindTool<T_Animation>().cubeMesh, d.mesh));
            });
            // Checked after Job has set the earlier tool back.
            Assert.DoesNotContain(Graphics.drawnInFrame, d => d.material?.name == "cubeMaterial");     // not with the other tools
        }
    }
}
