// Plain stand-in for the Unity engine: the audio device. Clips keep their samples, sources play nothing, the microphone records
// the host's WAV file, or silence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        protected AudioClip() : this(44100, 1, 44100) { }
        AudioClip(int samples, int channels, int frequency)
        { this.samples = samples; this.channels = channels; this.frequency = frequency; data = new float[samples * channels]; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip(lengthSamples, channels, frequency) { name = name };

        public bool GetData(float[] buffer, int offsetSamples)
        {
            if (data.Length == 0) return false;
            for (int i = 0; i < buffer.Length; i++) buffer[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }

        public bool SetData(float[] buffer, int offsetSamples)
        {
            if (data.Length == 0) return false;
            for (int i = 0; i < buffer.Length; i++) data[(offsetSamples * channels + i) % data.Length] = buffer[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        bool playing;
        int start;
        float t0;

        int Pos => start + (int)((Time.time - t0) * clip.frequency);
        /// <summary>
        /// No audio is rendered, so playback position comes from the Time.time elapsed since Play.
        /// For example, a 44100 Hz clip played 0.5 s ago, starting from 0, is at sample 22050.
        /// </summary>
        public bool isPlaying => playing && clip != null && (loop || Pos < clip.samples);
        public int timeSamples
        {
            get => clip == null || clip.samples == 0 ? 0 : !playing ? start : loop ? Pos % clip.samples : Math.Min(Pos, clip.samples);
            set { start = value; t0 = Time.time; }
        }
        public float time { get => clip == null ? 0 : (float)timeSamples / clip.frequency; set => timeSamples = clip == null ? 0 : (int)(value * clip.frequency); }

        public void Play() { playing = true; t0 = Time.time; }
        public void Stop() { playing = false; start = 0; }
        public void Pause() { if (playing) start = timeSamples; playing = false; }
        /// <summary>
        /// Unity plays the clip once over the source. Here the call does nothing, and both
        /// arguments are ignored.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;
        /// <summary>
        /// This is fixed at 48000, whereas Unity reports the sample rate of the current output
        /// device.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    // The microphone hears the samples of the host's WAV file (SetInputFile) from the start of each recording, then
    // silence; without a file, silence.
    public static class Microphone
    {
        class Rec { public AudioClip clip; public bool loop; public float t0; public int written; }
        static readonly Dictionary<string, Rec> recs = new Dictionary<string, Rec>();
        static float[] input;           // mono
        static int input_frequency;
        /// <summary>
        /// There is always one fixed device name, whatever hardware the machine has. Unity lists
        /// the machine's actual input devices.
        /// </summary>
        public static string[] devices => new[] { "Microphone" };

        // host side: a WAV file, PCM of 16 bits
        public static void SetInputFile(string path)
        {
            var bytes = File.ReadAllBytes(path);
            int channels = 0;
            for (int pos = 12; pos + 8 <= bytes.Length; pos += 8 + BitConverter.ToInt32(bytes, pos + 4) + (BitConverter.ToInt32(bytes, pos + 4) & 1))
            {
                string id = Encoding.ASCII.GetString(bytes, pos, 4);
                if (id == "fmt ")
                {
                    if (BitConverter.ToInt16(bytes, pos + 8) != 1 || BitConverter.ToInt16(bytes, pos + 22) != 16)
                        throw new FormatException(path + ": not PCM of 16 bits");
                    channels = BitConverter.ToInt16(bytes, pos + 10);
                    input_frequency = BitConverter.ToInt32(bytes, pos + 12);
                }
                else if (id == "data" && channels > 0)
                {
                    int n = Math.Min(BitConverter.ToInt32(bytes, pos + 4), bytes.Length - pos - 8) / 2 / channels;
                    input = new float[n];
                    for (int i = 0; i < n; i++)
                    {
                        float sum = 0f;
                        for (int c = 0; c < channels; c++)
                            sum += BitConverter.ToInt16(bytes, pos + 8 + (i * channels + c) * 2);
                        input[i] = sum / channels / 32768f;
                    }
                }
            }
            if (input == null)
                throw new FormatException(path + ": no WAV sound");
        }

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            recs[deviceName ?? ""] = new Rec { clip = clip, loop = loop, t0 = Time.time };
            return clip;
        }
        public static void End(string deviceName) => recs.Remove(deviceName ?? "");
        public static bool IsRecording(string deviceName) { GetPosition(deviceName); return recs.ContainsKey(deviceName ?? ""); }
        public static int GetPosition(string deviceName)
        {
            if (!recs.TryGetValue(deviceName ?? "", out var r)) return 0;
            int pos = (int)((Time.time - r.t0) * r.clip.frequency);
            Record(r, r.loop ? pos : Math.Min(pos, r.clip.samples));
            if (r.loop) return pos % r.clip.samples;
            if (pos < r.clip.samples) return pos;
            recs.Remove(deviceName ?? "");
            return 0;
        }
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq) { minFreq = 0; maxFreq = 0; }

        // the samples heard until 'upto' (counted from the start of the recording) into the clip, at its frequency
        static void Record(Rec r, int upto)
        {
            int from = Math.Max(r.written, upto - r.clip.samples);
            if (input == null || from >= upto) return;
            var buffer = new float[upto - from];
            for (int i = 0; i < buffer.Length; i++)
            {
                long k = (long)(from + i) * input_frequency / r.clip.frequency;
                buffer[i] = k < input.Length ? input[k] : 0f;
            }
            r.clip.SetData(buffer, from % r.clip.samples);
            r.written = upto;
        }
    }
}
