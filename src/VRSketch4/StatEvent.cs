using System.Diagnostics;
using Debug = UnityEngine.Debug;

namespace VRSketch4
{
    // Usage statistics, reported to the log.  A StatEvent is a plain field (a struct, nothing
    // to construct): Rearm() starts timing, Fire(name) reports how long it took since then,
    // once; TurnOff() cancels the pending report.
    public struct StatEvent
    {
        long start_timestamp;
        bool armed;

        public void Rearm()
        {
            start_timestamp = Stopwatch.GetTimestamp();
            armed = true;
        }

        public void TurnOff()
        {
            armed = false;
        }

        public void Fire(string name)
        {
            if (!armed)
                return;
            armed = false;
            double seconds = (Stopwatch.GetTimestamp() - start_timestamp) / (double)Stopwatch.Frequency;
            Debug.Log($"[stat] {name}: {seconds:F3} s");
        }

        public static void Ping(string name)
        {
            Debug.Log($"[stat] {name}");
        }

        public static void PingCounter(string name, long count)
        {
            Debug.Log($"[stat] {name} = {count}");
        }
    }
}
