/*
 * Drives the settings dialog through Pointer and OVRInput, with the SketchUpWithModel fixture
 * keeping a connected model so that edits reach the fixture's received queue. Each test opens a
 * SettingsDialog, runs a frame before the first Pointer.Find, and in finally closes the dialog and
 * runs frames so that the next test starts without it.
 */
using System.Linq;
using System.Threading;
using UnityEngine;
using VRSketch4.Dialog;
using VRSketch4.Example;
using Xunit;

namespace VRSketch4.Tests
{
    // The start's input (example/Program.cs, Pointer) as the user gives it, with a model from SketchUp over port 17352.
    public class StartInputJobsTests : IClassFixture<ToolFrameworkJobsTests.SketchUpWithModel>
    {
        readonly ToolFrameworkJobsTests.SketchUpWithModel sketchup;
        public StartInputJobsTests(ToolFrameworkJobsTests.SketchUpWithModel sketchup)
        {
            this.sketchup = sketchup;
        }

        [Fact]
        public void A_click_on_the_Scenes_page_adds_a_scene_with_the_right_controller()
        {
            var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
            try
            {
                PlayerLoop.RunFrame();
                Pointer.Click(Pointer.Find("Settings/Canvas/Tabs/Scenes"));
                Pointer.Click(Pointer.Find("Settings/Canvas/Pages/Scenes/List/Viewport/Content/AddButton(Clone)"));
                PlayerLoop.RunFrames(2);
                // Cleared after the add button is clicked and frames have run, so only messages
                // caused by the trigger press below are checked.
                sketchup.received.Clear();
                // The right trigger is held for 2 frames and then released. After that,
                // edit_add_scene is polled for up to 200 rounds of 5 ms and a frame.
                OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch, true);
                PlayerLoop.RunFrames(2);
                OVRInput.SetButton(OVRInput.Button.PrimaryIndexTrigger, OVRInput.Controller.RTouch, false);
                for (int i = 0; i < 200 && !sketchup.received.Any(o => o.GetProperty("cmd").GetString() == "edit_add_scene"); i++)
                {
                    Thread.Sleep(5);
                    PlayerLoop.RunFrame();
                }
                Assert.Contains(sketchup.received, o => o.GetProperty("cmd").GetString() == "edit_add_scene");
            }
            finally
            {
                // Runs even when an assertion fails: it cancels any tool left running, closes the
                // dialog, releases every input and runs 2 frames.
                SceneLoader.Get<ToolSelectionUI>().ToolCancel();
                dlg.GetComponent<PopupDialog>().DoCloseDialog();
                OVRInput.Reset();
                PlayerLoop.RunFrames(2);
            }
        }

        [Fact]
        public void A_set_whose_value_is_not_a_number_is_refused_and_the_pointer_let_go()
        {
            var dlg = PopupDialogsContainer.OpenDialog<SettingsDialog>(null);
            try
            {
                PlayerLoop.RunFrame();
                Pointer.Click(Pointer.Find("Settings/Canvas/Tabs/Options"));
                // For both the Quality and TurnAngle controls, a value that does not parse throws
                // FormatException and leaves Pointer.Held null.
                Assert.Throws<System.FormatException>(() => Pointer.Set(Pointer.Find("Settings/Canvas/Pages/Options/Quality"), "abc"));
                Assert.Null(Pointer.Held);      // the right controller is not pinned to the slider
                Assert.Throws<System.FormatException>(() => Pointer.Set(Pointer.Find("Settings/Canvas/Pages/Options/TurnAngle"), "xyz"));
                Assert.Null(Pointer.Held);
            }
            finally
            {
                dlg.GetComponent<PopupDialog>().DoCloseDialog();
                PlayerLoop.RunFrames(2);
            }
        }
    }
}
