using System.Diagnostics;

namespace VRSketch4
{
    // Measures the time that the user is active while connected: Ping() comes with every position
    // update.  Pings less than IDLE_SECONDS apart make one session; the time of each session, and
    // the total, go to the usage statistics when a session ends.  A plain field: nothing to construct.
    public struct ActivityDetector
    {
        const double IDLE_SECONDS = 30.0;

        long session_start, last_ping;
        double total_seconds;

        public double ActiveSeconds => total_seconds + Seconds(last_ping - session_start);

        static double Seconds(long ticks) => ticks / (double)Stopwatch.Frequency;

        public void Ping()
        {
            long now = Stopwatch.GetTimestamp();
            if (last_ping == 0 || Seconds(now - last_ping) > IDLE_SECONDS)
            {
                if (last_ping != 0)
                {
                    double session = Seconds(last_ping - session_start);
                    total_seconds += session;
                    StatEvent.PingCounter("active session seconds", (long)session);
                    StatEvent.PingCounter("active total seconds", (long)total_seconds);
                }
                session_start = now;
            }
            last_ping = now;
        }
    }
}
