/*
 * Declares a PCM source: GetPCM takes a destination float array and a length and returns an int;
 * it also has sender ID, update and size-peek calls.
 */
using UnityEngine;

namespace Oculus.Platform
{
    public interface IVoipPCMSource
    {
        int GetPCM(float[] dest, int length);
        void SetSenderID(ulong senderID);
        void Update();
        int PeekSizeElements();
    }
}
