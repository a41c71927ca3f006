using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

// Crash reporting, kept locally: the recent breadcrumbs (what the user did) are written out with
// each exception to a report file under Application.persistentDataPath, and an "out of memory"
// error leaves a marker file that the next run finds with CheckLastTimeWasMemoryError().
public static class SentrySdk {
    const int MAX_BREADCRUMBS = 100;
    const int MAX_REPORTS_PER_RUN = 10;
    const string REPORT_FILE = "last_crash_report.txt";
    const string MEMORY_ERROR_FILE = "last_run_memory_error";

    static readonly Queue<string> breadcrumbs = new Queue<string>();
    static bool initialized;
    static bool last_time_memory_error;
    static int reports_written;

    // called once at start (ConsoleScreen.InitializeSentry); the other calls do it if needed
    public static void Init() {
        lock (breadcrumbs) {
            if (initialized)
                return;
            initialized = true;
            // read and remove the previous run's marker before this run could write one
            string marker = Path.Combine(Application.persistentDataPath, MEMORY_ERROR_FILE);
            last_time_memory_error = File.Exists(marker);
            if (last_time_memory_error)
                File.Delete(marker);
        }

        Application.logMessageReceived += OnLogMessage;
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            Report(e.ExceptionObject.ToString(), "", e.ExceptionObject is OutOfMemoryException);
    }

    public static void AddBreadcrumb(string message) {
        Init();
        lock (breadcrumbs) {
            breadcrumbs.Enqueue(DateTime.Now.ToString("HH:mm:ss ") + message);
            while (breadcrumbs.Count > MAX_BREADCRUMBS)
                breadcrumbs.Dequeue();
        }
    }

    public static bool CheckLastTimeWasMemoryError() {
        Init();
        return last_time_memory_error;
    }

    static void OnLogMessage(string condition, string stack_trace, LogType type) {
        if (type == LogType.Exception)
            Report(condition, stack_trace, condition.Contains("OutOfMemoryException"));
    }

    static void Report(string error, string stack_trace, bool out_of_memory) {
        var text = new StringBuilder();
        lock (breadcrumbs) {
            if (reports_written >= MAX_REPORTS_PER_RUN && !out_of_memory)
                return;
            reports_written++;
            text.AppendLine(DateTime.Now.ToString("u") + " " + error);
            text.AppendLine(stack_trace);
            text.AppendLine("Breadcrumbs:");
            foreach (string crumb in breadcrumbs)
                text.AppendLine(crumb);
        }
        try {
            string folder = Application.persistentDataPath;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, REPORT_FILE), text.ToString());
            if (out_of_memory)
                File.WriteAllText(Path.Combine(folder, MEMORY_ERROR_FILE), error);
        }
        catch (Exception) {
            // nowhere to keep the report: the log has the error already
        }
    }
}
