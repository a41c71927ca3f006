/*
 * Shows the current network rate as text, refreshed just after each whole second of real time.
 * Start finds a Text if none is assigned and starts a coroutine that loops forever, reading last
 * second's upload and download totals from DownloadStats and formatting them with GetUpDownText.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.UI;
using BaroqueUI;
using Timed = BaroqueUI.Timed;

namespace VRSketch4 {
    public class DownloadPanel : MonoBehaviour {
        public Text text;

        /// <summary>
        /// Arrows show direction: if one side is under 20% of the total, only the other arrow is
        /// shown. For example, up=0 and down=2048 gives 2048/1024=2.0 and "2.0 KB/s ↓".
        /// </summary>
        static string GetUpDownText(float up, float down) {
            float both = up + down;
            if (both <= 0)
              return "0 KB/s";

            string updown;
            if (up < 0.2f * both)
                updown = "↓";
            else if (down < 0.2f * both)
                updown = "↑";
            else
                updown = "↑↓";

            float denom;
            string unit;
            // The threshold is 0.6 × 1024 × 1024, so totals above 0.6 MB/s are shown in MB.
            if (both > 629145.6f) {
                denom = 1024*1024f;
                unit = "MB";
            } else {
                denom = 1024f;
                unit = "KB";
            }
            float value = both / denom;
            int ival = Mathf.RoundToInt(value);
            // Values that round below 10 keep one decimal; larger ones are shown as whole numbers.
            string value_s = ival < 10 ? string.Format("{0:F1}", value) : ival.ToString();
            return string.Format("{0} {1}/s {2}", value_s, unit, updown);
        }

        void Start() {
            if (text == null)
                text = GetComponentInChildren<Text>();
            StartCoroutine(UpdateDisplay());
        }

        IEnumerator UpdateDisplay() {
            while (true) {
                string display = "";
                if (DownloadStats.show_main)
                    display = "network speed: " +
                        GetUpDownText(DownloadStats.main_upload.Get(),
                        DownloadStats.main_download.Get());
                text.text = display;

                // The wait ends 0.05 s past the next whole second, e.g. 12.3 waits 0.75 s to about
                // 13.05, so Get reads a freshly completed second.
                double cur_time = DownloadStats.realtimeSinceStartup;
                yield return new WaitForSecondsRealtime(
                    (float)(1.0 - (cur_time - (int)cur_time) + 0.05));
            }
        }

    } // DownloadPanel
} // namespace VRSketch4
