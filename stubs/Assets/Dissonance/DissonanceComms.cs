// Plain stand-in for Dissonance's DissonanceComms, VoicePlayerState and VoiceBroadcastTrigger: the players of the voice chat.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dissonance
{
    public class DissonanceComms : MonoBehaviour
    {
        string local_player_name;
        readonly List<VoicePlayerState> players = new List<VoicePlayerState>();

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

        // from any thread
        internal void AddPlayer(string player_id)
        {
            lock (players) {
                if (players.Find(p => p.Name == player_id) == null)
                    players.Add(new VoicePlayerState(player_id));
            }
        }
    }

    // no audio is captured or played here: a player never speaks, at amplitude 0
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
