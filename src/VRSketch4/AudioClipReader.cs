using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /* Plays the sound recording of a note, which SketchUp keeps in pages: a page is half a second of
     * mono 16 kHz sound, 16-bit little-endian samples (AudioClipWriter makes them).  The caller asks for
     * the pages ahead of the playing position (ShouldAskForPage) and gives them with AddPage; playing
     * waits when the next page is not there yet.
     */
    public class AudioClipReader : MonoBehaviour
    {
        public const int FREQUENCY = 16000;
        public const int PAGE_SAMPLES = FREQUENCY / 2;

        readonly Dictionary<int, float[]> pages = new Dictionary<int, float[]>();
        readonly HashSet<int> asked = new HashSet<int>();
        AudioSource source;
        AudioClip clip;
        int first_page, num_pages, next_page;     // pages before next_page are in the clip
        bool playing, waiting;

        public bool Finished { get; private set; }
        public float Amplitude { get; private set; }
        public int CurrentPage => first_page + (source != null ? source.timeSamples / PAGE_SAMPLES : 0);

        public static float[] Decode(byte[] data)
        {
            var samples = new float[data.Length / 2];
            for (int i = 0; i < samples.Length; i++)
                samples[i] = (short)(data[2 * i] | data[2 * i + 1] << 8) / 32768f;
            return samples;
        }

        public void StartPlaying(int first_page, int num_pages)
        {
            StopPlaying();
            this.first_page = first_page;
            this.num_pages = num_pages;
            next_page = first_page;
            Finished = false;
            if (source == null)
                source = gameObject.AddComponent<AudioSource>();
            if (clip != null)
                Destroy(clip);
            clip = AudioClip.Create("note sound", (num_pages - first_page) * PAGE_SAMPLES, 1, FREQUENCY, false);
            source.clip = clip;
            source.timeSamples = 0;
            playing = true;
            waiting = true;
        }

        public void StopPlaying()
        {
            playing = false;
            Amplitude = 0;
            if (source != null)
                source.Stop();
        }

        public void AddPage(int page, byte[] rawdata)
        {
            pages[page] = Decode(rawdata ?? new byte[0]);
        }

        // true once for each page that is not here yet
        public bool ShouldAskForPage(int page)
        {
            return page >= 0 && page < num_pages && !pages.ContainsKey(page) && asked.Add(page);
        }

        void Update()
        {
            if (!playing)
                return;
            while (next_page < num_pages && pages.TryGetValue(next_page, out var samples))
            {
                clip.SetData(samples, (next_page - first_page) * PAGE_SAMPLES);
                next_page++;
            }
            int buffered = (next_page - first_page) * PAGE_SAMPLES;
            int pos = source.timeSamples;
            if (waiting)
            {
                if (buffered > pos && (next_page == num_pages || buffered - pos >= PAGE_SAMPLES))
                {
                    source.timeSamples = pos;
                    source.Play();
                    waiting = false;
                }
            }
            else if (next_page == num_pages && (!source.isPlaying || pos >= clip.samples))
            {
                StopPlaying();
                Finished = true;
                return;
            }
            else if (pos >= buffered)
            {
                source.Pause();        // the next page is late
                waiting = true;
            }

            var window = new float[Mathf.Min(512, clip.samples)];
            clip.GetData(window, Mathf.Min(pos, clip.samples - window.Length));
            float peak = 0;
            foreach (var s in window)
                peak = Mathf.Max(peak, Mathf.Abs(s));
            Amplitude = waiting ? 0 : peak;
        }

        void OnDestroy()
        {
            if (clip != null)
                Destroy(clip);
        }
    }
}
