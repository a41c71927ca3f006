// Plain stand-in for Dissonance's DissonanceComms, VoicePlayerState and VoiceBroadcastTrigger: the players of the voice chat,
// the local one captured from the microphone.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        string local_player_name;
        readonly List<VoicePlayerState> players = new List<VoicePlayerState>();
        AudioClip capture;
        int read_position;

        public string LocalPlayerName {
            get {
                if (local_player_name == null)
                    local_player_name = Guid.NewGuid().ToString();
                return local_player_name;
            }
            set { local_player_name = value; }
        }

        // the local player, and the remote players that the network has announced
        public VoicePlayerState FindPlayer(string player_id)
        {
            if (player_id == LocalPlayerName)
                AddPlayer(player_id);
            lock (players)
                return players.Find(p => p.Name == player_id);
        }

        // the capture: the microphone's samples of each frame are the local player's amplitude; the player speaks
        // while the broadcast trigger is on and the samples are above silence
        void Update()
        {
            if (capture == null) {
                capture = UnityEngine.Microphone.Start(null, true, 10, 48000);
                Audio.Capture.Microphone.recordingClip = capture;
                Audio.Capture.Microphone.any_change = true;
                read_position = 0;
            }
            int position = UnityEngine.Microphone.GetPosition(null);
            var samples = new float[(position - read_position + capture.samples) % capture.samples];
            capture.GetData(samples, read_position);
            read_position = position;
            var local = FindPlayer(LocalPlayerName);
            local.Amplitude = samples.Length == 0 ? 0f : samples.Max(Math.Abs);
            var trigger = GetComponent<VoiceBroadcastTrigger>();
            local.IsSpeaking = trigger != null && trigger.enabled && local.Amplitude > SILENCE;
        }

        void OnDisable()
        {
            if (capture == null)
                return;
            UnityEngine.Microphone.End(null);
            Audio.Capture.Microphone.recordingClip = capture = null;
            Audio.Capture.Microphone.any_change = true;
        }

        const float SILENCE = 0.01f;

        // from any thread
        internal void AddPlayer(string player_id)
        {
            lock (players) {
                if (players.Find(p => p.Name == player_id) == null)
                    players.Add(new VoicePlayerState(player_id));
            }
        }
    }

    // the local player speaks at the amplitude of the capture; no audio is played here, the remote players never speak
    public class VoicePlayerState
    {
        public string Name { get; }
        public bool IsSpeaking { get; internal set; }
        public float Amplitude { get; internal set; }

        internal VoicePlayerState(string name)
        {
            Name = name;
        }
    }

    // sends the local voice while enabled; the stand-in captures nothing
    public class VoiceBroadcastTrigger : MonoBehaviour
    {
    }
}
