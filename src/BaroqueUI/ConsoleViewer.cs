using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BaroqueUI
{
    // A panel that shows the last lines of the program's log (Debug.Log*) in its child Text.
    // It keeps listening while hidden, so that it shows the recent lines when it appears.
    public class ConsoleViewer : MonoBehaviour
    {
        const int MAX_LINES = 20;
        readonly Queue<string> lines = new Queue<string>();
        bool changed;

        void Awake()
        {
            Application.logMessageReceived += OnLog;
        }

        void OnDestroy()
        {
            Application.logMessageReceived -= OnLog;
        }

        void OnLog(string condition, string stack_trace, LogType type)
        {
            lock (lines)    // the log may come from a background thread
            {
                lines.Enqueue(type == LogType.Log ? condition : type + ": " + condition);
                while (lines.Count > MAX_LINES)
                    lines.Dequeue();
                changed = true;
            }
        }

        void Update()
        {
            var text = GetComponentInChildren<Text>();
            if (!changed || text == null)
                return;
            lock (lines)
            {
                text.text = string.Join("\n", lines);
                changed = false;
            }
        }
    }
}
