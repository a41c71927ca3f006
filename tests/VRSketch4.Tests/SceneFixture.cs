using System.IO;
using UnityEngine;
using VRSketch4.Example;

namespace VRSketch4.Tests
{
    // The start, once for the whole test run (SceneLoader keeps the scene's services for the process):
    // StartTests runs it first; the tests that need the program's scene call EnsureStarted().
    public static class SceneFixture
    {
        static bool started;

        public static void EnsureStarted()
        {
            if (started)
                return;
            // Set before the start runs, so a start that throws is not run again by later callers.
            started = true;
            string data = Path.Combine(Path.GetTempPath(), "vrsketch-start-test");
            // Saved data from an earlier run is removed, so every run starts with none.
            if (Directory.Exists(data))
                Directory.Delete(data, true);
            Scenes.Start(data);
            PlayerLoop.RunFrames(90);     // the launcher, 0.25 s, then Scene 1 and its first second
        }
    }
}
