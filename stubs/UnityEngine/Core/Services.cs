// Plain stand-in for the Unity engine: Application, Debug, PlayerPrefs, JsonUtility, WWW, Profiler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        static string path;

        // Settable by the host; by default a folder under the temp folder.
        public static string persistentDataPath
        {
            get { path ??= Path.Combine(Path.GetTempPath(), "VRSketch4"); Directory.CreateDirectory(path); return path; }
            set => path = value;
        }

        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine(type == LogType.Log ? condition : type == LogType.Exception ? "Exception: " + stackTrace : $"{type}: {condition}");
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    // Prints to the console and raises Application.logMessageReceived.
    public static class Debug
    {
        public static void Log(object message) => Application.Log(message + "", "", LogType.Log);
        public static void LogWarning(object message) => Application.Log(message + "", "", LogType.Warning);
        public static void LogError(object message) => Application.Log(message + "", "", LogType.Error);
        public static void LogException(Exception e) => Application.Log(e.GetType().Name + ": " + e.Message, e.ToString(), LogType.Exception);
        public static void Assert(bool condition) { if (!condition) Application.Log("Assertion failed", "", LogType.Assert); }
        public static void Assert(bool condition, object message) { if (!condition) Application.Log("Assertion failed: " + message, "", LogType.Assert); }
    }

    // Kept in PlayerPrefs.json under Application.persistentDataPath, written by Save() and at Quit.
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;
        static string File => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        static Dictionary<string, string> Values => values ??= System.IO.File.Exists(File)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(System.IO.File.ReadAllText(File)) : new();

        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) ? v : defaultValue;
        public static void SetString(string key, string value) => Values[key] = value;
        public static void Save() { if (values != null) System.IO.File.WriteAllText(File, JsonSerializer.Serialize(values)); }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// System.Text.Json with IncludeFields also writes and reads public properties, unlike
        /// Unity's JsonUtility, which handles only serializable fields.
        /// </summary>
        static readonly JsonSerializerOptions options = new() { IncludeFields = true };
        public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }

    // A real HTTP GET, started by the constructor; a coroutine that yields it waits until it is done.
    // Dispose stops the request if it is still going.
    public class WWW : IDisposable
    {
        static readonly HttpClient http = new();
        readonly System.Threading.CancellationTokenSource cancel = new();
        volatile bool done;
        byte[] data = new byte[0];
        string err;

        public WWW(string url)
        {
            Task.Run(async () =>
            {
                try
                {
                    using var r = await http.GetAsync(url, cancel.Token);
                    data = await r.Content.ReadAsByteArrayAsync();
                    if (!r.IsSuccessStatusCode) err = $"{(int)r.StatusCode} {r.ReasonPhrase}";
                }
                catch (Exception e) { err = e.Message; }
                done = true;
            });
        }

        public bool isDone => done;
        public string error => err;
        public byte[] bytes => data;
        public string text => Encoding.UTF8.GetString(data);
        public void Dispose() => cancel.Cancel();
    }
}

namespace UnityEngine.Profiling
{
    // The engine's profiler: nothing to measure here.
    public static class Profiler
    {
        /// <summary>
        /// BeginSample and EndSample record nothing here, whereas Unity opens and closes a named
        /// sample in its profiler.
        /// </summary>
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace UnityEngine.Assertions
{
    // The program imports this namespace but uses none of its types; a namespace exists only with a type in it.
    internal static class Placeholder { }
}

namespace UnityEngine.AI
{
    // The program imports this namespace but uses none of its types; a namespace exists only with a type in it.
    internal static class Placeholder { }
}
