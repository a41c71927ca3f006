/*
 * Tests for display and dialog helpers: pointer graying, the axis quad mesh, the FPS and download
 * readouts, GPU texture readback, text width, widget pointer callbacks and spoken-number
 * arithmetic. Components that act in Start or Update are driven by stepping frames with
 * PlayerLoop.RunFrame. The FPS test uses the shared scene that SceneFixture starts. The download
 * test writes to DownloadStats static fields, so that state outlives the test.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VRSketch4;
using VRSketch4.Dialog;
using Xunit;

namespace VRSketch4.Tests
{
    public class DisplayJobsTests
    {
        /// <summary>
        /// Steps frames until the whole-second part of Time.time changes, so a per-second counter
        /// has rolled over once. For example, called at 3.4 s, it returns on the first frame at or
        /// after 4.0 s.
        /// </summary>
        static void RunUntilNextSecond()
        {
            int second = (int)Time.time;
            while ((int)Time.time == second)
                PlayerLoop.RunFrame();
        }

        [Fact]
        public void ColorizePointer_grays_out_the_materials_and_gives_them_back()
        {
            var go = new GameObject("pointer");
            var red = new Material(Shader.Find("Standard")) { color = Color.red };
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new[] { red };

            // Graying swaps in a new material with its color lerped 80% toward gray, so red
            // (1,0,0) becomes (0.6,0.4,0.4).
            ColorizePointer.SetGrayedOutMaterials(go, true);
            Material gray = renderer.sharedMaterials[0];
            Assert.NotSame(red, gray);
            Assert.Equal(Color.Lerp(Color.red, Color.gray, 0.8f), gray.color);
            ColorizePointer.SetGrayedOutMaterials(go, true);     // already grayed: kept
            Assert.Same(gray, renderer.sharedMaterials[0]);

            // Turning graying off hands back the original material instance, not a copy.
            ColorizePointer.SetGrayedOutMaterials(go, false);
            Assert.Same(red, renderer.sharedMaterials[0]);
            Object.DestroyImmediate(go);
        }

        [Fact]
        public void ReferentialAxis_puts_its_axis_quad_on_Start()
        {
            var go = new GameObject("axis");
            var filter = go.AddComponent<MeshFilter>();
            go.AddComponent<ReferentialAxis>();
            // One frame lets Start run, which builds the mesh.
            PlayerLoop.RunFrame();
            Assert.Equal(new[] { Vector3.zero, Vector3.zero, Vector3.forward, Vector3.forward }, filter.sharedMesh.vertices);
            // The two triangles 0-1-3 and 0-3-2 share the diagonal from vertex 0 to vertex 3.
            Assert.Equal(new[] { 0, 1, 3, 0, 3, 2 }, filter.sharedMesh.triangles);
            Object.DestroyImmediate(go);
        }

        [Fact]
        public void FPSDisplay_shows_the_frames_of_the_last_second()
        {
            SceneFixture.EnsureStarted();
            var fps = SceneLoader.Get<FPSDisplay>();        // the scene's
            // The scene's FPS canvas starts disabled, yet the test expects its text to be filled
            // in.
            Assert.False(fps.GetComponent<Canvas>().enabled);
            // The first rollover aligns the test with a second boundary. The second rollover
            // closes one whole second of counted frames.
            RunUntilNextSecond();
            RunUntilNextSecond();
            Assert.InRange(int.Parse(FPSDisplay.current_fps), 59, 61);     // a frame of jitter on the window
            Assert.Equal(FPSDisplay.current_fps + " FPS", fps.text.text);
        }

        [Fact]
        public void DownloadPanel_shows_the_previous_second_of_traffic()
        {
            var go = new GameObject("download");
            var panel = go.AddComponent<DownloadPanel>();
            panel.text = go.AddComponent<Text>();
            // At the 60 frames a second the FPS test expects, 170 bytes a frame come to 10,200
            // bytes a second, shown as 10 KB/s. The 1-byte uploads do not appear in the expected
            // text.
            for (int i = 0; i < 180; i++)     // about 10 KB a second, whatever the refresh times
            {
                DownloadStats.show_main = true;     // as a cloud link keeps it, whatever connection the scene takes meanwhile
                DownloadStats.main_download.Add(170);
                DownloadStats.main_upload.Add(1);
                PlayerLoop.RunFrame();
            }
            Assert.Equal("network speed: 10 KB/s ↓", panel.text.text);

            DownloadStats.show_main = false;
            // Waiting past the next second boundary plus a few frames gives the panel time to
            // refresh after show_main is cleared.
            RunUntilNextSecond();
            PlayerLoop.RunFrames(5);
            Assert.Equal("", panel.text.text);
            Object.DestroyImmediate(go);
        }

        [Fact]
        public void CopyTextureFromGPU_reads_back_a_texture_of_the_same_size()
        {
            var source = new Texture2D(64, 32);
            Texture2D copy = CopyTextureFromGPU.CopyTexture(source);
            Assert.Equal(64, copy.width);
            Assert.Equal(32, copy.height);
            // The readback must leave RenderTexture.active cleared afterwards.
            Assert.Null(RenderTexture.active);
        }

        [Fact]
        public void ComputeMeshTextWidth_adds_the_advances_of_the_characters()
        {
            var text = new GameObject("label").AddComponent<Text>();
            text.font = new Font();
            text.fontSize = 20;
            float one = text.ComputeMeshTextWidth("a");
            Assert.True(one > 0);
            // The width is the sum of per-character advances, so five identical characters measure
            // exactly five times one.
            Assert.Equal(5 * one, text.ComputeMeshTextWidth("aaaaa"));
            Object.DestroyImmediate(text.gameObject);
        }

        [Fact]
        public void Dialog_widgets_report_pointer_events()
        {
            var go = new GameObject("widgets");
            var calls = new List<string>();
            var graphic = go.AddComponent<GraphicWithClick>();
            graphic.onPointerDown = () => calls.Add("down");
            graphic.onPointerEnter = () => calls.Add("enter");
            graphic.onPointerExit = () => calls.Add("exit");
            var input = go.AddComponent<InputFieldWithClick>();
            input.onClick = () => calls.Add("click");
            var button = go.AddComponent<ButtonWithTransition>();
            button.onStateTransition = state => calls.Add(state.ToString());

            // A single event object goes through every handler. The calls list records the order
            // in which the callbacks fire.
            var ev = new PointerEventData();
            graphic.OnPointerEnter(ev);
            graphic.OnPointerDown(ev);
            graphic.OnPointerExit(ev);
            input.OnPointerClick(ev);
            button.OnPointerDown(ev);
            // Clearing interactable alone fires a Disabled transition, with no pointer event
            // needed.
            button.interactable = false;
            Assert.Equal(new[] { "enter", "down", "exit", "click", "Pressed", "Disabled" }, calls);
            Object.DestroyImmediate(go);
        }

        [Fact]
        public void RecognizeNumbers_applies_the_spoken_operation()
        {
            RecognizeNumbers.Apply('+', 2, 0.5, out double d);
            Assert.Equal(2.5, d);
            RecognizeNumbers.Apply('/', 3, 0, out d);      // no division by zero
            Assert.Equal(3, d);
            RecognizeNumbers.Apply('-', 1, 4, out d);      // never negative
            Assert.Equal(0, d);
            // With a blank operator the second operand comes back as it is: 7.
            RecognizeNumbers.Apply(' ', 1, 7, out d);
            Assert.Equal(7, d);

            double d1 = 0, d2 = 5;                          // one number while the second distance is fixed
            RecognizeNumbers.Apply('*', 1, 2, 3, 0, ref d1, ref d2);
            Assert.Equal((0.0, 6.0), (d1, d2));
            d1 = 0; d2 = 0;
            // With a blank operator, the third and fourth arguments come back unchanged as d1 and
            // d2.
            RecognizeNumbers.Apply(' ', 1, 2, 3, 4, ref d1, ref d2);
            Assert.Equal((3.0, 4.0), (d1, d2));
        }
    }
}
