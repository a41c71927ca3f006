/*
 * Counts Update calls during each unscaled second and shows the count as FPS, also publishing it
 * in current_fps. The canvas starts hidden.
 */
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;

namespace VRSketch4 {
    public class FPSDisplay : MonoBehaviour {
        public Text text;
        private Timed.Time next_time;
        private int ticks;
        public static string current_fps = "";

        void Start() {
            GetComponent<Canvas>().enabled = false;
        }

        void Update() {
            Timed.Time cur_time = Timed.unscaledTime;
            if (cur_time >= next_time) {
                // A count of 0 or 1 is shown as "---".
                string cur_fps = ticks <= 1 ? "---" : ticks.ToString();
                text.text = cur_fps + " FPS";
                current_fps = cur_fps;
                ticks = 0;

                next_time += 1f;
                // After a long stall, the next deadline is moved to now so the display doesn't
                // fire on every following frame.
                if (next_time < cur_time)
                    next_time = cur_time;
            }
            ticks++;
        }
    }
}
