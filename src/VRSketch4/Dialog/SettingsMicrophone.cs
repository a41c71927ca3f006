/*
 * Drives a microphone test page: it gets a looping capture clip, either reusing Dissonance's
 * recording clip or starting Unity's Microphone, plays it back after a delay so users hear their
 * own voice, and draws a scrolling peak graph into a RenderTexture each frame. PreparePanel calls
 * Shutdown, clears the texture and starts ListenAudio. Shutdown is also called on disable and
 * destroy; it ends the capture only if this class started it, unsubscribes, stops playback and
 * stops the coroutine. When a device or Dissonance change is detected, the loop exits and
 * schedules a page refresh, which restarts the whole sequence.
 */
using System.Collections;
using System.Collections.Generic;
using BaroqueUI;
using UnityEngine;
using UnityEngine.UI;

namespace VRSketch4.Dialog
{
    public class SettingsMicrophone : PageDlg
    {
        public Text helpText; 
        public RenderTexture soundGraphRenderTexture;
        public Material matGraph;

        /// <summary>
        /// The time span shown across the graph's width, also used as the basis for the playback
        /// delay.
        /// </summary>
        const float SECONDS = 1.5f;

        AudioClip clip;
        bool clip_ready; 
        /// <summary>
        /// True only when this class started the capture with Microphone.Start.
        /// </summary>
        bool clip_must_be_closed;
        bool audio_device_changed;
        Coroutine coro_listen;

        IEnumerator ListenAudio()
        {
            yield return null;

            while (true)
            {
                // Cleared before the clip is fetched, so the main loop reacts only to later
                // changes.
                Dissonance.Audio.Capture.Microphone.any_change = false;
                clip = Dissonance.Audio.Capture.Microphone.recordingClip;
                if (clip != null)
                {
                    Debug.Log("shared audio clip between Dissonance and SettingsMicrophone");
                    clip_must_be_closed = false;
                    break;
                }

                Microphone.GetDeviceCaps(null, out int minFreq, out int maxFreq);

                // These guideliness are from https://docs.unity3d.com/ScriptReference/Microphone.GetDeviceCaps.html
                int sampleRate = minFreq == 0 && maxFreq == 0 ? 48000 : Mathf.Clamp(48000, minFreq, maxFreq);
                // A looping 10-second buffer on the default device.
                clip = Microphone.Start(null, true, 10, sampleRate);
                if (clip != null)
                {
                    Debug.Log("UnityEngine.Microphone.Start()");
                    clip_must_be_closed = true;
                    break;
                }

                helpText.text = "Failed to start microphone capture";
                // Retries every second until a clip is obtained.
                yield return new WaitForSeconds(1);
            }
            clip_ready = true;
            audio_device_changed = false;
            AudioSettings.OnAudioConfigurationChanged += OnAudioDeviceChanged;

            helpText.text = "Talk; you should hear\nyour own voice.";

            // Playback lags input by 1.44 s; at 48000 Hz that is 69120 samples.
            int start_delay_samples = (int)(SECONDS * 0.96f * clip.frequency);
            int start_delay = start_delay_samples;

            // readHead starts at the current write position, so only new audio is graphed. It only
            // ever grows, and reads from the clip use it modulo the clip length.
            int readHead = Microphone.GetPosition(null);

            int pixel_width = soundGraphRenderTexture.width;
            int pixel_height = soundGraphRenderTexture.height;
            // Example: 1.5 s at 48000 Hz across 512 pixels gives 140.625 samples per pixel.
            float samples_per_pixel = SECONDS * clip.frequency / pixel_width;

            while (true)
            {
                yield return null; // wait for new data (it takes time)
                if (audio_device_changed || Dissonance.Audio.Capture.Microphone.any_change)
                {
                    break;
                }

                int writeHead = Microphone.GetPosition(null);
                // Handles wraparound in the ring buffer: with 480000 samples, read at 479900 and
                // write at 100, the result is -479800, which becomes 200.
                int num_samples = (writeHead - readHead) % clip.samples;
                if (num_samples < 0) num_samples += clip.samples;

                if (num_samples == 0)
                {
                }
                else
                {
                    // Counts down the delay once; after start_delay goes negative, playback starts
                    // at writeHead minus the delay (wrapped) and this block is never entered
                    // again.
                    if (start_delay >= 0)
                    {
                        start_delay -= num_samples;
                        if (start_delay < 0)
                        {
                            int time_samples = (writeHead - start_delay_samples) % clip.samples;
                            if (time_samples < 0) time_samples += clip.samples;
                            AudioSource audio_source = GetComponent<AudioSource>();
                            audio_source.clip = clip;
                            audio_source.timeSamples = time_samples;
                            audio_source.Play();
                        }
                    }

                    float[] buffer = new float[num_samples];
                    clip.GetData(buffer, readHead % clip.samples);

                    int old_pixel = (int)(readHead / samples_per_pixel);
                    readHead += num_samples;
                    // Pixel indices come from the absolute sample count, so a column is drawn only
                    // when a whole pixel boundary is crossed.
                    int new_pixel = (int)(readHead / samples_per_pixel);
                    if (old_pixel < new_pixel)
                    {
                        // Caps the shift at pixel_width - 1 columns.
                        if (new_pixel - old_pixel >= pixel_width) old_pixel = new_pixel - pixel_width + 1; // if we are too fast

                        int delta = new_pixel - old_pixel;

                        RenderTexture rt1 = RenderTexture.GetTemporary(pixel_width, pixel_height);
                        rt1.Create();

                        // unchanged chunk: from 0 to pixel_width-delta-1, copy to delta
                        Graphics.CopyTexture(soundGraphRenderTexture, 0, 0, 0, 0, pixel_width - delta, pixel_height, rt1, 0, 0, 0, 0);
                        // The copy goes through a temporary texture because the source and
                        // destination regions overlap.
                        Graphics.CopyTexture(rt1, 0, 0, 0, 0, pixel_width - delta, pixel_height, soundGraphRenderTexture, 0, 0, delta, 0);

                        RenderTexture.ReleaseTemporary(rt1);

                        int buf_current = 0;

                        RenderTexture rt = RenderTexture.active;
                        RenderTexture.active = soundGraphRenderTexture;
                        GL.PushMatrix();
                        matGraph.SetPass(0);
                        GL.LoadOrtho();

                        // Each new column on the left edge gets the peak of its slice of the new
                        // samples; with 300 samples and delta 2, the slices are 0–150 and 150–300.
                        for (int pix = 0; pix < delta; pix++)
                        {
                            float y = 0.0f;
                            int buf_end = (pix + 1) * buffer.Length / delta;
                            for (int i = buf_current; i < buf_end; i++) y = Mathf.Max(y, Mathf.Abs(buffer[i]));
                            buf_current = buf_end;
                            // The square root boosts quiet signals, and the 0.49 scale keeps a
                            // peak of 1 inside the 0–1 range around the 0.5 center.
                            y = Mathf.Sqrt(y);
                            y *= 0.49f;

                            float x = (float)pix / (float)pixel_width;
                            GL.Begin(GL.LINES);
                            // The column is first overwritten in black, then the red bar is drawn
                            // over it.
                            GL.Color(Color.black);
                            GL.Vertex(new Vector3(x, 0.0f, 0.0F));
                            GL.Vertex(new Vector3(x, 1.0f, 0.0F));
                            GL.Color(new Color(1, 0.1f, 0));
                            GL.Vertex3(x, 0.49f - y, 0.0F);
                            GL.Vertex3(x, 0.50f + y, 0.0F);
                            GL.End();
                        }

                        GL.PopMatrix();
                        // Restores the previous render target so other rendering is unaffected.
                        RenderTexture.active = rt;
                    }
                }
            }

            // The refresh calls PreparePanel, which shuts down and restarts listening with the new
            // device state.
            SceneLoader.OneShotEvent(SettingsDialog.RefreshPage<SettingsMicrophone>);
        }

        void Shutdown()
        {
            if ((!Dissonance.Audio.Capture.Microphone.any_change) && clip_must_be_closed)
            { // if Dissonance has not seized the microphone, close it 
                clip_must_be_closed = false;
                Microphone.End(null);   // let Dissonance use them freely as soon as it needs it
                Debug.Log("UnityEngine.Microphone.End()");
            }

            if (clip_ready)
            {
                AudioSettings.OnAudioConfigurationChanged -= OnAudioDeviceChanged;
                // Playback is stopped only once a clip was ready, and that is also when the
                // handler was subscribed.
                GetComponent<AudioSource>().Stop();
                clip = null;
                clip_ready = false;
            }

            if (coro_listen != null)
            {
                // Stopping the coroutine here prevents two listeners from running when
                // PreparePanel restarts.
                StopCoroutine(coro_listen);
                coro_listen = null;
            }
        }

        public override void PreparePanel()
        {
            Shutdown();
            helpText.text = "Loading...";

            // Clears the graph to black, then restores the previously active render target.
            RenderTexture rt = RenderTexture.active;
            RenderTexture.active = soundGraphRenderTexture;
            GL.Clear(false, true, Color.black);
            RenderTexture.active = rt;

            coro_listen = StartCoroutine(ListenAudio());
        }

        // in case that Settings panel is disabled...
        void OnDisable()
        {
            Shutdown();
        }
        // ...or definitely destroyed
        void OnDestroy()
        {
            Shutdown();
        }

        void OnAudioDeviceChanged(bool deviceWasChanged)
        {
            // OR-ing the flag keeps a change seen earlier from being erased by a later call that
            // reports no change.
            audio_device_changed |= deviceWasChanged;
        }
    }
}
