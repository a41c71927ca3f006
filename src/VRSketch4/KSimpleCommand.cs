/*
 * Serializable holder for a single command string, set once by its constructor.
 */
using System;

namespace VRSketch4 {
    [Serializable]
    public class KSimpleCommand {
        public string cmd;

        public KSimpleCommand(string cmd) {
            this.cmd = cmd;
        }
    }
}
