/*
 * Declares Start, Stop, and an Update call that returns a float array.
 */
using UnityEngine;

namespace Oculus.Platform
{
    public interface IMicrophone
    {
        void Start();
        void Stop();

        float[] Update();
    }
}
