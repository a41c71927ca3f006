using UnityEngine;

namespace VRSketch4
{
    // The console of the program: its log goes to the crash reporting as breadcrumbs.
    public static class ConsoleScreen
    {
        static bool initialized;

        // Called at the start of each scene (SceneLoader.Awake); does its work once.
        public static void InitializeSentry()
        {
            // Without the flag, each scene would add another log handler and every message would
            // be recorded several times.
            if (initialized)
                return;
            initialized = true;
            SentrySdk.Init();
            SentrySdk.AddBreadcrumb("VR Sketch " + NetworkConn.VRSKETCH_VERSION + " started, data in " + Application.persistentDataPath);
            Application.logMessageReceived += (condition, stack_trace, type) =>
            {
                // Only errors and warnings are recorded; ordinary log lines are dropped.
                if (type == LogType.Error || type == LogType.Warning)
                    SentrySdk.AddBreadcrumb(type + ": " + condition);
            };
        }
    }
}
