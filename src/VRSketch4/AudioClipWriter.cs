using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRSketch4
{
    /* Records the microphone for a note and sends the sound to SketchUp page by page (the pages that
     * AudioClipReader plays), as {"cmd":"audio","subcmd":"rec","p":n} with the page's bytes; page 0
     * starts a new recording.  SketchUp attaches the pages to the note when the app then sends
     * T_Text.KMoveText with record = 1.  Finished: the recording cannot go on (no microphone, no
     * connection, or MAX_SECONDS reached).
     */
    public class AudioClipWriter : MonoBehaviour
    {
        const int MAX_SECONDS = 600;
        const int MIC_SECONDS = 10;

        AudioClip mic_clip;
        int read_pos, page;
        readonly List<float> pending = new List<float>();

        public float Amplitude { get; private set; }
        public bool Finished { get; private set; }

        [Serializable]
        public class KAudioRecPage
        {
            public string cmd = "audio";
            public string subcmd = "rec";
            public int p;
        }

        void Start()
        {
            mic_clip = Microphone.Start(null, true, MIC_SECONDS, AudioClipReader.FREQUENCY);
            if (mic_clip == null)
                Stop();
        }

        void Update()
        {
            if (Finished || mic_clip == null)
                return;
            int pos = Microphone.GetPosition(null);
            int count = (pos - read_pos + mic_clip.samples) % mic_clip.samples;
            if (count == 0)
                return;
            var samples = new float[count];
            mic_clip.GetData(samples, read_pos);
            read_pos = pos;
            float peak = 0;
            foreach (var s in samples)
                peak = Mathf.Max(peak, Mathf.Abs(s));
            Amplitude = peak;

            pending.AddRange(samples);
            while (!Finished && pending.Count >= AudioClipReader.PAGE_SAMPLES)
                SendPage(AudioClipReader.PAGE_SAMPLES);
            if (page * AudioClipReader.PAGE_SAMPLES >= MAX_SECONDS * AudioClipReader.FREQUENCY)
                Stop();
        }

        void SendPage(int count)
        {
            var data = new byte[2 * count];
            for (int i = 0; i < count; i++)
            {
                short v = (short)Mathf.Clamp(Mathf.RoundToInt(pending[i] * 32767f), short.MinValue, short.MaxValue);
                data[2 * i] = (byte)v;
                data[2 * i + 1] = (byte)(v >> 8);
            }
            pending.RemoveRange(0, count);
            if (SceneLoader.Get<NetworkConn>().ExecuteDirectOperation(new KAudioRecPage { p = page }, data))
                page++;
            else
                Stop();
        }

        void Stop()
        {
            if (!Finished && mic_clip != null)
                Microphone.End(null);
            Finished = true;
            Amplitude = 0;
        }

        // ends the recording; true if some sound was sent
        public bool StopWriting()
        {
            if (!Finished)
            {
                Update();
                if (!Finished && pending.Count > 0)
                    SendPage(pending.Count);
                Stop();
            }
            return page > 0;
        }

        void OnDestroy()
        {
            Stop();
        }
    }
}
