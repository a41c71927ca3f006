/*
 * Keeps per-second traffic totals for upload and download, shared statically between threads. Each
 * Measure adds values into a bucket for the current whole second of realtimeSinceStartup. When the
 * second changes, that bucket becomes the value that Get returns.
 */
using UnityEngine;
using BaroqueUI;

namespace VRSketch4 {
    public static class DownloadStats {
        public static bool show_main;

        public class Measure {
            volatile float previous_second_measure;
            volatile int previous_time;
            float current_second_measure;

            public void Add(float value) {
                int now = (int)realtimeSinceStartup;
                // The unlocked compare is a fast path. The lock is taken before the second rolls
                // over, and the time is checked again inside it.
                if (now != previous_time) {
                    lock (this) {
                        if (now == previous_time) {     // another thread already started this second
                            current_second_measure += value;
                        } else {
                            previous_second_measure = current_second_measure;
                            current_second_measure = value;
                            previous_time = now;
                        }
                    }
                } else {
                    // Zero adds in the same second change nothing, so no lock is taken.
                    if (value != 0) {
                        lock (this) {
                            current_second_measure += value;
                        }
                    }
                }
            }

            public float Get() {
                // Adding zero rolls the bucket over if a new second has begun, even when no
                // traffic arrived.
                Add(0f);
                return previous_second_measure;
            }
        }

        public static double realtimeSinceStartup { get { return Timed.realtimeSinceStartup; } }
        public static readonly Measure main_upload = new Measure();
        public static readonly Measure main_download = new Measure();
    } // DownloadStats
} // namespace VRSketch4
