/*
 * Tests that drive the VR program the way a user would and check what it sends to a simulated
 * SketchUp, the section plane it keeps, its dialogs, the teleport stick, the tool box, the cloud
 * models dialog and the colours given to players. Each test moves the rig's hand anchors and sets
 * OVRInput buttons and axes, then runs frames of the player loop. Where a fixture is used, its
 * frames also return the JSON messages the program sent. Every step that acts has the same order:
 * place the hand, run a few frames so the hover registers, then press. Each test puts back the
 * tools, hands, buttons, dialogs and settings it changed, in a finally block or a disposable,
 * because the tests of a class share one fixture and one scene.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using BaroqueUI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRSketch4;
using VRSketch4.Dialog;
using VRSketch4.Standalone;
using Xunit;

namespace VRSketch4.Tests
{
    // The jobs mended in code written since the first commit and in the first commit's slips, as the user drives
    // them: the hands (the rig's anchors, OVRInput) over the small model that EditingToolsJobsTests' SketchUp sends.
    public class CodeMendsJobsTests : IClassFixture<EditingToolsJobsTests.SketchUpWithFloor>
    {
        /// <summary>
        /// Shared by every test of the class; its Frames runs the player loop and returns the
        /// messages sent to SketchUp in those frames, so leftover state from one test reaches the
        /// next.
        /// </summary>
        readonly EditingToolsJobsTests.SketchUpWithFloor su;
        readonly ToolSelectionUI tsel = SceneLoader.Get<ToolSelectionUI>();
        readonly Transform model = SceneLoader.Get<Model>().transform;
        /// <summary>
        /// Index 0 is used as the left controller and index 1 as the right, matching the LTouch and
        /// RTouch inputs set below.
        /// </summary>
        static Controller Left => Baroque.GetControllers()[0];
        static Controller Right => Baroque.GetControllers()[1];
        /// <summary>
        /// Searched for again at each access rather than cached.
        /// </summary>
        static OVRCameraRig Rig => UnityEngine.Object.FindObjectOfType<OVRCameraRig>();

        public CodeMendsJobsTests(EditingToolsJobsTests.SketchUpWithFloor su)
        {
            this.su = su;
        }

        // the point (x, y, z) of the model (meters, Y up)
        Vector3 At(float x, float y, float z) => model.TransformPoint(new Vector3(x, y, z));

        /// <summary>
        /// Only sets the simulated button; the program sees the change at the next frame run.
        /// </summary>
        static void Trigger(OVRInput.Controller c, bool pressed) => OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, c, pressed);

        // a click of the trigger; 'in_one_gap': pressed and released between two frames, as a script's "press" and "release" lines
        List<(JsonObject json, byte[] raw)> Click(OVRInput.Controller c = OVRInput.Controller.RTouch, bool in_one_gap = false)
        {
            // With in_one_gap the press is followed by zero frames, so the program never sees the
            // trigger held, only a press and a release inside one gap; otherwise it is held for
            // two frames.
            Trigger(c, true);
            var got = su.Frames(in_one_gap ? 0 : 2);
            Trigger(c, false);
            // The messages of the held frames and of the frames after the release are returned
            // together.
            got.AddRange(su.Frames(3));
            return got;
        }

        List<(JsonObject json, byte[] raw)> ClickAt(Vector3 p)
        {
            // The hand is moved first and given three frames to hover before the click, or the
            // click would act where the hand was before.
            Rig.rightHandAnchor.position = p;
            var got = su.Frames(3);
            got.AddRange(Click());
            return got;
        }

        /// <summary>
        /// Instantiated prefabs carry the "(Clone)" suffix, so it is stripped before comparing;
        /// Single throws if no icon, or more than one, has that prefab, which makes a mistyped name
        /// fail at once.
        /// </summary>
        GrayTool Tool(string prefab) => tsel.GetComponentsInChildren<GrayTool>(true).Single(g => g.toolPrefab != null && g.toolPrefab.name.Replace("(Clone)", "") == prefab);

        // the right hand holds 'name' during 'act'; then the tool, the hands and the buttons are put back
        List<(JsonObject json, byte[] raw)> WithTool(string name, Func<List<(JsonObject json, byte[] raw)>> act)
        {
            // The right hand's tool and both hand positions are saved so the finally block can
            // restore them whatever act does or throws.
            GrayTool before = tsel.GetGrayTool(Right);
            var (right, left) = (Rig.rightHandAnchor.position, Rig.leftHandAnchor.position);
            try
            {
                tsel.ChangeSelectedTool(Right, Tool(name));
                // Two frames let the new tool become active before act starts moving the hand.
                su.Frames(2);
                return act();
            }
            finally
            {
                // The order matters: a dialog the tool opened is closed and the tool cancelled
                // before the input is reset, so nothing half done sees the trigger go up; only
                // then are hands and the old tool put back.
                PopupDialog.CloseExistingTemporaryDialog();
                tsel.ToolCancel();
                OVRInput.Reset();
                (Rig.rightHandAnchor.position, Rig.leftHandAnchor.position) = (right, left);
                tsel.ChangeSelectedTool(Right, before);
                // Settling frames let the messages from the restore arrive here rather than in the
                // next test's captures.
                su.Frames(2, settle: true);
            }
        }

        /// <summary>
        /// Hover sends feedback and selection messages; dropping them leaves only the edits, so an
        /// empty result means the model was not changed.
        /// </summary>
        static string[] Cmds(List<(JsonObject json, byte[] raw)> got) =>
            got.Select(m => (string)m.json["cmd"]).Where(c => c != "feedback" && c != "selection").ToArray();

        // hover at the first point, press, go through the others, release
        List<(JsonObject json, byte[] raw)> Stroke(params Vector3[] path)
        {
            // Three frames at the first point so the tool picks it before the press.
            Rig.rightHandAnchor.position = path[0];
            var got = su.Frames(3);
            Trigger(OVRInput.Controller.RTouch, true);
            got.AddRange(su.Frames(3));
            foreach (var p in path.Skip(1))
            {
                Rig.rightHandAnchor.position = p;
                // Eight frames per point let the tool follow each move; a single point gives a
                // plain click.
                got.AddRange(su.Frames(8));
            }
            Trigger(OVRInput.Controller.RTouch, false);
            // The settling frames collect the edit sent after the release.
            got.AddRange(su.Frames(10, settle: true));
            return got;
        }

        [Fact]
        public void Move_tool_moves_and_turns_the_section_plane()
        {
            try
            {
                // Two one-point strokes of the section plane tool, first on the floor and then 0.3
                // m above the same spot, place the plane; only the second stroke's messages are
                // returned and they go unused.
                WithTool("SectionPlane", () => { Stroke(At(0.6f, 0.002f, 0.6f)); return Stroke(At(0.6f, 0.3f, 0.6f)); });
                Assert.False(T_SectionPlane.ConfirmPickVertex(new Vector3d(0.5, 0.1, 0.5)));     // cut away above the floor
                // The Move stroke starts on the plane at floor height and ends 0.2 m higher.
                var got = WithTool("Move", () => Stroke(At(0.6f, 0.002f, 0.6f), At(0.6f, 0.1f, 0.6f), At(0.6f, 0.2f, 0.6f)));
                Assert.Empty(Cmds(got));                                                         // the plane is local
                // Together with the next assertion this brackets the new height: a point at 0.1 m
                // is kept, one at 0.3 m is cut.
                Assert.True(T_SectionPlane.ConfirmPickVertex(new Vector3d(0.5, 0.1, 0.5)));      // now cut above 0.2 m
                Assert.False(T_SectionPlane.ConfirmPickVertex(new Vector3d(0.5, 0.3, 0.5)));
                WithTool("Move", () =>                                                           // turned a quarter with the hand
                {
                    Rig.rightHandAnchor.position = At(0.6f, 0.2f, 0.6f);
                    su.Frames(3);
                    Trigger(OVRInput.Controller.RTouch, true);
                    su.Frames(3);
                    // Moving 0.2 m along model Z while rolling the hand 90° about Z turns the
                    // grabbed plane a quarter as well as shifting it.
                    Rig.rightHandAnchor.SetPositionAndRotation(At(0.6f, 0.2f, 0.8f), Quaternion.Euler(0, 0, 90));
                    su.Frames(8);
                    Trigger(OVRInput.Controller.RTouch, false);
                    // WithTool restores hand positions only, so the rotation is reset here, after
                    // the release, to keep later tests from starting with a rolled hand.
                    Rig.rightHandAnchor.rotation = Quaternion.identity;
                    return su.Frames(10, settle: true);
                });
                // Two points on opposite sides of x = 0.6 m give different answers only if the
                // plane has become vertical there.
                Assert.NotEqual(T_SectionPlane.ConfirmPickVertex(new Vector3d(0.5, 0.1, 0.5)),      // now a wall at x = 0.6 m
                                T_SectionPlane.ConfirmPickVertex(new Vector3d(0.7, 0.1, 0.5)));
            }
            finally
            {
                // The plane is erased so no other test of the fixture sees parts of the model cut
                // away.
                if (T_SectionPlane.GotSectionPlane())
                    T_SectionPlane.EraseSectionPlane();
            }
        }

        [Fact]
        public void Scale_s_other_hand_changes_the_fixed_point()
        {
            var got = WithTool("Scale", () =>
            {
                // The first click picks what to scale, the second the handle at the floor's far
                // corner.
                var scale = ClickAt(At(0.5f, 0, 0.5f));                  // picks the floor
                scale.AddRange(ClickAt(At(1, 0, 1)));                     // its far corner, about the opposite one
                Rig.rightHandAnchor.position = At(1.5f, 0, 1.5f);
                // The left hand is placed at a corner of the scaled box, which should make the
                // left controller offer to change the fixed point.
                Rig.leftHandAnchor.position = At(0, 0, 1.5f);             // the box's corner (0, 1), scaled 1.5 ×
                scale.AddRange(su.Frames(3));
                // The hint is read before the left click to check the offer is shown while the
                // left hand hovers there.
                Assert.Equal("change fixpoint", Left.hints[0]);
                scale.AddRange(Click(OVRInput.Controller.LTouch, in_one_gap: true));
                // After its click the left hand is moved far away; the expected result still has
                // no translation, so this later position must not change the fixed point.
                Rig.leftHandAnchor.position = At(-1, 0.5f, -1);
                scale.AddRange(su.Frames(3));
                scale.AddRange(Click());
                return scale;
            });
            // Single fails unless exactly one edit_move was sent; values are rounded to three
            // decimals so float noise does not fail the comparison.
            var delta = got.Single(m => (string)m.json["cmd"] == "edit_move").json["delta"].AsArray().Select(x => Math.Round(x.GetValue<double>(), 3));
            // The identity matrix with 1.5 in its first element scales along x only and has no
            // translation, so x = 0 stays fixed: the far corner at x = 1 goes to 1.5.
            Assert.Equal(new double[] { 1.5, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }, delta);   // along x only, about x = 0
        }

        // the EventSystem's click on a UI object
        static void UIClick(Component c)
        {
            // Each click handler on the object is called directly with a new event, without any
            // raycast, so a Button's onClick runs even though no pointer is over it.
            foreach (var h in c.GetComponents<IPointerClickHandler>())
                h.OnPointerClick(new PointerEventData());
        }

        [Fact]
        public void Dialog_takes_a_click_again_after_the_keypad_it_opened_is_closed()
        {
            // The dialog is opened for the right controller and fetched back through the container
            // to get its component.
            CloudModelDlg.ShowCloudModelCmd(Right);
            var dlg = PopupDialogsContainer.GetDialog<CloudModelDlg>();
            var hand = Rig.rightHandAnchor.position;
            try
            {
                su.Frames(2);
                // The hand is put at the world position of the name's "set" button inside the
                // dialog's canvas.
                Rig.rightHandAnchor.position = dlg.transform.Find("Canvas/UserName/SetName").position;
                su.Frames(3);
                Click();                                              // "set": the name's keypad, over the dialog
                su.Frames(2);
                var keypad = PopupDialogsContainer.GetDialog<TextKeypad>();
                // Pressing Enter on the keypad is expected to close it, which the next assertion
                // checks.
                UIClick(keypad.keysRoot.GetComponentsInChildren<Button>().Single(b => b.name == "Enter"));
                su.Frames(2);
                Assert.Null(PopupDialogsContainer.GetDialog<TextKeypad>());
                // The same click again must reach the dialog beneath and open a new keypad.
                Click();                                              // the hand still over "set"
                su.Frames(2);
                Assert.NotNull(PopupDialogsContainer.GetDialog<TextKeypad>());
            }
            finally
            {
                // The keypad may already be closed if an assertion failed, hence the null check.
                PopupDialogsContainer.GetDialog<TextKeypad>()?.GetComponent<PopupDialog>().DoCloseDialog();
                dlg.GetComponent<PopupDialog>().DoCloseDialog();
                // The dialog may have started a cloud session; it is shut down if there is one.
                CloudModelDlg.session?.Shutdown();
                Rig.rightHandAnchor.position = hand;
                su.Frames(3);
            }
        }

        [Fact]
        public void Rendering_page_picks_the_sun_direction_with_time_and_date_shadows_off()
        {
            var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(Right);
            var hand = Rig.rightHandAnchor.position;
            var page = dlg.ActivatePage<SettingsRendering>();
            // Both toggles are saved because changing them changes the saved settings, which the
            // finally block restores.
            bool follows = page.followsToggle.isOn, time_date = page.useTimeDateToggle.isOn;
            try
            {
                su.Frames(2);
                page.useTimeDateToggle.isOn = false;                  // the page refreshes with the time and date hidden
                Rig.rightHandAnchor.position = page.buttonPickSun.transform.position;
                su.Frames(3);
                Click();
                // Clicking the pick-sun button must start the sun direction tool even with the
                // time and date controls hidden.
                Assert.IsType<T_PickSunDirection>(ToolBase.GetCurrentlyUsedTool());
            }
            finally
            {
                // The picking tool is cancelled before the toggles are restored, so it is not left
                // running into the next test.
                tsel.ToolCancel();
                page.useTimeDateToggle.isOn = time_date;
                page.followsToggle.isOn = follows;
                dlg.GetComponent<PopupDialog>().DoCloseDialog();
                Rig.rightHandAnchor.position = hand;
                su.Frames(3);
            }
        }

        [Fact]
        public void Pencil_locks_the_line_s_direction_from_its_menu()
        {
            var got = WithTool("Pencil", () =>
            {
                // The first click starts a line on the floor at (0.2, 0.2).
                ClickAt(At(0.2f, 0.002f, 0.2f));
                Rig.rightHandAnchor.position = At(0.6f, 0.002f, 0.2f);          // along the model's X axis
                su.Frames(5);
                // Button Two is pressed and released between two frames, which opens the pencil's
                // popup menu.
                OVRInput.SetButton(OVRInput.Button.Two, OVRInput.Controller.RTouch, true);
                OVRInput.SetButton(OVRInput.Button.Two, OVRInput.Controller.RTouch, false);
                su.Frames(3);
                var menu = UnityEngine.Object.FindObjectOfType<PopupMenu>();
                // The lock item's name begins with "lock direction to " followed by the axis, so
                // it is matched by its start.
                var lock_item = menu.GetComponentsInChildren<Button>().Single(b => b.name.StartsWith("lock direction to "));
                // The button's onClick is invoked directly instead of pointing the hand at the
                // menu.
                lock_item.onClick.Invoke();
                su.Frames(3);
                Rig.rightHandAnchor.position = At(0.6f, 0.002f, 0.5f);          // away from the axis: the line stays on it
                su.Frames(5);
                return ClickAt(At(0.6f, 0.002f, 0.5f));
            });
            // SketchUp works in inches; multiplying by 0.0254 gives meters.
            var v2 = got.First(m => (string)m.json["cmd"] == "edit_add_edge").json["v2"].AsArray().Select(x => x.GetValue<double>() * 0.0254).ToArray();
            // With the line locked to model X from (0.2, 0.2), the hand at z = 0.5 still ends it
            // at model (0.6, 0.002, 0.2), sent in SketchUp's (x, z, y) order and rounded to three
            // places as (0.6, 0.2, 0.0).
            Assert.Equal((0.6, 0.2, 0.0), (Math.Round(v2[0], 3), Math.Round(v2[1], 3), Math.Round(v2[2], 3)));     // SketchUp's (x, z, y)
        }
    }
}

namespace VRSketch4.Tests
{
    // The teleport tool's stick and the tool box, over the empty model that ToolFrameworkJobsTests' SketchUp sends.
    public class CodeMendsStickJobsTests : IClassFixture<ToolFrameworkJobsTests.SketchUpWithModel>
    {
        readonly ToolFrameworkJobsTests.SketchUpWithModel sketchup;
        readonly ToolSelectionUI tsel = SceneLoader.Get<ToolSelectionUI>();
        readonly Transform model = SceneLoader.Get<Model>().transform;
        static Controller Left => Baroque.GetControllers()[0];
        static Controller Right => Baroque.GetControllers()[1];
        static OVRCameraRig Rig => UnityEngine.Object.FindObjectOfType<OVRCameraRig>();
        static Transform Head => Baroque.GetHeadTransform();

        public CodeMendsStickJobsTests(ToolFrameworkJobsTests.SketchUpWithModel sketchup)
        {
            this.sketchup = sketchup;
            // The constructor runs before each test, so every test starts with no buttons or axes
            // left set.
            OVRInput.Reset();
        }

        /// <summary>
        /// These tests read no messages, so they run the player loop directly instead of through
        /// the fixture.
        /// </summary>
        static void Frames(int n) => PlayerLoop.RunFrames(n);

        /// <summary>
        /// First returns the first icon with that tool name, whether active or not.
        /// </summary>
        GrayTool Icon(string name) => tsel.GetComponentsInChildren<GrayTool>(true).First(g => g.toolName == name);

        /// <summary>
        /// The stick stays at this value until it is set again or the input is reset.
        /// </summary>
        static void Stick(OVRInput.Controller c, float x, float y) => OVRInput.SetAxis(OVRInput.Axis2D.PrimaryThumbstick, c, new Vector2(x, y));

        // the turn angle chosen on the Options page (90, 45, 30, 15, 1, 0), continuous movement off, the hands'
        // tools; all put back after 'act', with the model where it was
        void WithTeleport(int turn_angle_index, string left_tool, string right_tool, Action act)
        {
            // Continuous movement is turned off so the stick only turns.
            SettingsOptions.SetContinuousMovementOption(false);
            // The turn angle is set through the Options page's dropdown, which needs the settings
            // dialog open; it is closed straight after.
            var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
            var options = dlg.ActivatePage<SettingsOptions>();
            int angle_before = options.toolboxTurnAngle.value;
            options.toolboxTurnAngle.value = turn_angle_index;
            dlg.GetComponent<PopupDialog>().DoCloseDialog();
            var (left_before, right_before) = (tsel.GetGrayTool(Left), tsel.GetGrayTool(Right));
            var tableau = TableauChanger.currentTableau;
            try
            {
                // The loop waits up to 500 frames, with 2 ms sleeps, for the tableau to become
                // Outside, since the change comes through the connection and not at once.
                sketchup.Send(new { cmd = "teleport", v = new double[] { 0, 0, 0, 0, 1, 0, 0, 1 } });    // out of the warehouse
                for (int i = 0; i < 500 && TableauChanger.currentTableau != TableauChanger.Tableau.Outside; i++)
                {
                    System.Threading.Thread.Sleep(2);
                    Frames(1);
                }
                sketchup.ResetModelTransform();
                tsel.ChangeSelectedTool(Left, Icon(left_tool));
                tsel.ChangeSelectedTool(Right, Icon(right_tool));
                // The head is put away from the origin so that a turn about the head can be told
                // apart from one about the origin.
                Head.SetPositionAndRotation(new Vector3(0.3f, 1.6f, 0.2f), Quaternion.identity);
                Frames(2);
                act();
            }
            finally
            {
                OVRInput.Reset();
                tsel.ToolCancel();
                tsel.ChangeSelectedTool(Left, left_before);
                tsel.ChangeSelectedTool(Right, right_before);
                // The finally block switches continuous movement back on rather than to a saved
                // value.
                SettingsOptions.SetContinuousMovementOption(true);
                dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
                dlg.ActivatePage<SettingsOptions>().toolboxTurnAngle.value = angle_before;
                dlg.GetComponent<PopupDialog>().DoCloseDialog();
                Head.SetPositionAndRotation(new Vector3(0, 1.6f, 0), Quaternion.identity);
                sketchup.ResetModelTransform();
                // The tableau in use before the test is restored after the model transform.
                TableauChanger.UpdateTableau(tableau);
            }
        }

        [Fact]
        public void Teleport_stick_turns_the_user_about_the_head_by_the_turn_angle_and_walks_only_with_continuous_movement()
        {
            // Index 1 of the list above is 45°.
            WithTeleport(1, "Teleport", "Teleport", () =>
            {
                // The head's position in model coordinates; it must not change if the user turns
                // about the head.
                Vector3 head_in_model = model.InverseTransformPoint(Head.position);
                Stick(OVRInput.Controller.RTouch, 1, 0);             // held to the right: one turn
                // The stick is held for 30 frames, but only one step of the turn angle is
                // expected.
                Frames(30);
                Stick(OVRInput.Controller.RTouch, 0, 0);
                Frames(2);
                // The angle is mapped into 0 to 360 before comparing, so a turn of −45° reads as
                // 315°.
                Assert.Equal(360f - 45f, (model.localEulerAngles.y + 360f) % 360f, 3);     // the world turns the other way
                Assert.True(Vector3.Distance(head_in_model, model.InverseTransformPoint(Head.position)) < 1e-4f);

                Vector3 position = model.position;
                Stick(OVRInput.Controller.RTouch, 0, 1);             // continuous movement off: no walking
                Frames(30);
                // Exact equality: with continuous movement off the stick pushed up must not move
                // the model at all.
                Assert.Equal(position, model.position);
            });
        }

        [Fact]
        public void Teleport_hand_s_stick_turns_the_user_while_the_other_hand_draws_an_arc()
        {
            // Index 2 is 30°; the left hand keeps Teleport while the right draws the arc.
            WithTeleport(2, "Teleport", "Arc", () =>
            {
                var arc = ToolBase.FindTool<T_PencilArc>();
                Rig.rightHandAnchor.position = new Vector3(0.2f, 1.2f, 0.3f);
                Frames(2);
                OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch, true);
                Frames(2);
                // Dragging with the trigger held draws the chord; after the release the arc tool
                // is still in use, waiting for its bulge.
                Rig.rightHandAnchor.position = new Vector3(0.5f, 1.2f, 0.3f);      // the chord, dragged
                Frames(5);
                OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch, false);
                Frames(2);
                Assert.Same(arc, ToolBase.GetCurrentlyUsedTool());
                // The segment count is saved because the stick could also change it while an arc
                // is being drawn.
                int segments = arc.nsides;

                Stick(OVRInput.Controller.LTouch, 1, 0);
                Frames(30);
                // Up on the teleport hand's stick must not reach the arc tool in the other hand.
                Stick(OVRInput.Controller.LTouch, 0, 1);                        // up: not the arc's segments
                Frames(30);
                Stick(OVRInput.Controller.LTouch, 0, 0);
                Frames(2);
                // Only the one 30° step shows, and the arc keeps its segments and stays the tool
                // in use.
                Assert.Equal(360f - 30f, (model.localEulerAngles.y + 360f) % 360f, 3);
                Assert.Equal(segments, arc.nsides);
                Assert.Same(arc, ToolBase.GetCurrentlyUsedTool());
            });
        }

        [Fact]
        public void Tool_box_offers_no_tool_when_SketchUp_does_not_allow_editing()
        {
            var m = SceneLoader.Get<Model>();
            void Editing(bool allowed)
            {
                // Every allowed action is on except editing, so only that flag changes.
                var v = Enumerable.Repeat(1.0, Model._AA_COUNT).ToArray();
                v[Model.AA_EDITING] = allowed ? 1 : 0;
                sketchup.Send(new { cmd = "setconfig", name = "allowed_actions", v });
                // The setting arrives over the connection, so up to 500 frames are run until the
                // model reports it.
                for (int i = 0; i < 500 && m.allowed_actions[Model.AA_EDITING] != allowed; i++)
                {
                    System.Threading.Thread.Sleep(2);
                    Frames(1);
                }
            }
            var right_before = tsel.GetGrayTool(Right);
            try
            {
                tsel.ChangeSelectedTool(Right, Icon("Pencil"));
                Editing(false);
                // A disallowed editing tool in the right hand is replaced by Teleport.
                Assert.Equal("Teleport", tsel.GetGrayTool(Right).toolName);
                // Button One (A) is held to open the tool box; it must show no active tool icon,
                // as the default search skips inactive ones.
                OVRInput.SetButton(OVRInput.Button.One, OVRInput.Controller.RTouch, true);      // A: the tool box
                Frames(3);
                Assert.Empty(tsel.GetComponentsInChildren<GrayTool>());
            }
            finally
            {
                OVRInput.Reset();
                Frames(3);
                // Editing is turned back on before the old tool is reselected, which could
                // otherwise be replaced again.
                Editing(true);
                tsel.ChangeSelectedTool(Right, right_before);
                Frames(2);
            }
        }
    }
}

namespace VRSketch4.Tests
{
    // The cloud models dialog that the start shows while no model is there (NetworkConn.InitialDialogBox reopens it
    // every half second), SketchUp's model coming over TCP or through a cloud session; the colours of the players.
    public class CodeMendsCloudJobsTests
    {
        /// <summary>
        /// Null while the dialog is not open.
        /// </summary>
        static CloudModelDlg Dialog => PopupDialogsContainer.GetDialog<CloudModelDlg>();

        static void RunUntil(Func<bool> condition, string what)
        {
            // Up to 1000 frames with 2 ms sleeps, for work done over the network; the condition is
            // read once more for the assertion.
            for (int i = 0; i < 1000 && !condition(); i++)
            {
                PlayerLoop.RunFrame();
                System.Threading.Thread.Sleep(2);
            }
            Assert.True(condition(), "timed out waiting for " + what);
        }

        // the program as the start leaves it until a model comes: no model, none being loaded, the wait for one
        // running (the start's own ended when an earlier test loaded a model); put back at the end
        static IDisposable WaitingForAModel()
        {
            SceneFixture.EnsureStarted();
            var model = SceneLoader.Get<Model>();
            var net = SceneLoader.Get<NetworkConn>();
            // The model's geometry is set through reflection, both to clear it here and to restore
            // it afterwards.
            var geometry = typeof(Model).GetProperty("geometry");
            var (geometry_before, loading_before) = (model.geometry, CloudModelDlg.loading_model_started);
            bool tools_before = SceneLoader.Get<ToolSelectionUI>().tools_activated;
            // The connection is shut down and the geometry and loading flag cleared so the program
            // looks as if no model had come yet.
            net.ShutdownConn();
            geometry.SetValue(model, null);
            CloudModelDlg.loading_model_started = false;
            // The non-public coroutine that waits for a model and reopens the dialog is started
            // again through reflection.
            net.StartCoroutine((IEnumerator)typeof(NetworkConn).GetMethod("InitialDialogBox", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(net, null));
            PlayerLoop.RunFrames(2);
            RunUntil(() => Dialog != null, "the cloud models dialog");
            return new ToolFrameworkJobsTests.Restore(() =>
            {
                // Setting the flag ends the coroutine's wait; the 40 frames give it time to stop
                // before the rest is torn down.
                CloudModelDlg.loading_model_started = true;        // the wait ends
                PlayerLoop.RunFrames(40);
                CloudModelDlg.session?.Shutdown();
                net.ShutdownConn();
                Dialog?.GetComponent<PopupDialog>().DoCloseDialog();
                // Tools activated by the model loaded during the test are deactivated again if
                // they were not active before.
                if (!tools_before && SceneLoader.Get<ToolSelectionUI>().tools_activated)
                    SceneLoader.Get<ToolSelectionUI>().StartupDeactivate();
                // A geometry created during the test has its background thread shut down before
                // the old geometry is put back.
                if (model.geometry != null && model.geometry != geometry_before)
                    model.geometry.bkgnd_thread.RShutdown();
                geometry.SetValue(model, geometry_before);
                CloudModelDlg.loading_model_started = loading_before;
                PlayerLoop.RunFrames(3);
            });
        }

        [Fact]
        public void Cloud_models_dialog_stays_closed_once_SketchUp_connects_and_after_its_model_loads()
        {
            using (WaitingForAModel())
            using (var first = new System.Net.Sockets.TcpClient())
            {
                // Connecting on the loopback port is enough for the dialog to close, before any
                // message is sent.
                first.Connect(System.Net.IPAddress.Loopback, 17352);
                RunUntil(() => Dialog == null, "the connection to close the dialog");
                // Sixty frames with no model yet: the dialog's half-second reopening must not
                // bring it back.
                PlayerLoop.RunFrames(60);                              // SketchUp prepares its model for a second
                Assert.Null(Dialog);
                // The fixture then sends a model, and the dialog must stay closed while it loads.
                using (new ToolFrameworkJobsTests.SketchUpWithModel())
                {
                    PlayerLoop.RunFrames(60);
                    Assert.Null(Dialog);
                }
            }
        }

        [Fact]
        public void A_model_loads_through_a_cloud_session()
        {
            // SketchUp's stream through the session: the start of its first message, a second later the rest
            // (each message here under 128 bytes: its 4-byte length is one character)
            string Msg(object o)
            {
                string json = System.Text.Json.JsonSerializer.Serialize(o);
                // The length's char is followed by three NULs, so a 100-character message starts
                // with the character 100 and three zero characters.
                return (char)json.Length + "\0\0\0" + json;
            }
            var identity = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            string stream = Msg(new { cmd = "clearmodel", transform = new double[] { 0, 0, 0, 40, 40, 40 }, v = new double[] { 1, 0, 24 }, id = 150100 })
                + Msg(new { cmd = "materials", names = new string[0], transform = identity })
                + Msg(new { cmd = "start_update", transform = identity, id_list = new[] { 0 }, v = new double[0], history = new string[0], undone_ops = 0 })
                + Msg(new { cmd = "setentities", id = 0, name = "model", transform = new double[] { 0, 0, 0, 40, 40, 40 }, v = new double[] { 0 } })
                + Msg(new { cmd = "modelcomplete", v = new double[] { 0 } })
                + Msg(new { cmd = "texturescomplete", names = new string[0] });
            // The server answers with an id, sends only the first four characters (the first
            // message's length), waits a second, then sends the rest, so the program must join a
            // message split across reads.
            using var server = new CloudJobsTests.CloudServer("{\"cmd\":\"unique_id\",\"v\":\"123456\"}",
                                                              "bin:" + stream.Substring(0, 4), "sleep:1000", "bin:" + stream.Substring(4));
            // The cloud server setting is pointed at the test server and restored in the finally
            // block.
            string saved = PlayerPrefs.GetString(CloudServerSetting.KEY, "");
            PlayerPrefs.SetString(CloudServerSetting.KEY, server.Url);
            try
            {
                using (WaitingForAModel())
                {
                    // Waits until the dialog's session reaches the DirectCloud state, which the
                    // stream is sent through.
                    RunUntil(() => CloudModelDlg.session?.GetSessionState(out _) == CloudSession.SessionState.DirectCloud, "SketchUp's stream");
                    var session = CloudModelDlg.session;
                    RunUntil(() => SceneLoader.Get<Model>().geometry != null && SceneLoader.Get<ToolSelectionUI>().tools_activated, "the model");
                    // The session must be the same object after the model loads, not replaced, and
                    // still in the same state.
                    Assert.Same(session, CloudModelDlg.session);
                    Assert.Equal(CloudSession.SessionState.DirectCloud, session.GetSessionState(out _));
                    Assert.Null(Dialog);
                }
            }
            finally
            {
                PlayerPrefs.SetString(CloudServerSetting.KEY, saved);
            }
        }

        [Fact]
        public void One_name_has_one_colour_in_every_program()
        {
            SceneFixture.EnsureStarted();
            // A separate copy of the multiplayer prefab is made so the scene's own is not touched.
            var mp = UnityEngine.Object.Instantiate(SceneLoader.Get<NetworkConn>().multiPlayerPrefab);
            try
            {
                // The colour comes from the name; the id given here is seven.
                mp.MsgConnected(7, "Alice");                             // the colour that the others see
                // Single fails unless exactly one other player is listed.
                Color alice = mp.EnumOtherPlayers().Single().player_color;
                // the same as in any other process: the one that a run of the program gave once
                Assert.Equal(0.60145f, alice.r, 5);
                Assert.Equal(0.69020f, alice.g, 5);
                Assert.Equal(0.34510f, alice.b, 5);
            }
            finally
            {
                // Destroy takes effect at the end of a frame, so one frame is run to finish it.
                UnityEngine.Object.Destroy(mp.gameObject);
                PlayerLoop.RunFrame();
            }
        }
    }
}
