// Plain stand-in for Dissonance's microphone capture: the clip it records from, shared with the microphone settings page.
using UnityEngine;

namespace Dissonance.Audio.Capture
{
    public static class Microphone
    {
        // set when the capture changes device or clip; the clip that DissonanceComms records into, while it captures
        public static bool any_change;
        public static AudioClip recordingClip;
    }
}
