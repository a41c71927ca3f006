// Plain stand-in for the Unity engine: the player loop, Time, coroutines and the scenes.
//
// Host-facing API (the start program and the tests call these; Unity itself does this part):
//   SceneManager.RegisterScene(string name, System.Action build)  - a scene is code that creates its objects
//   SceneManager.LoadScene(string name)                           - takes effect at the start of the next frame
//   PlayerLoop.RunFrame()                                          - one frame of PlayerLoop.FrameTime (1/60 s)
//   PlayerLoop.RunFrames(int n)
//   PlayerLoop.Quit()                                              - OnApplicationQuit, then every object destroyed, PlayerPrefs saved
//   Resources.root, Application.persistentDataPath                 - settable folders
// A frame: pending scene load; Start of new scripts; FixedUpdate; WaitForFixedUpdate coroutines; Update;
// the other coroutines (null, WaitForSeconds(Realtime), a Coroutine, a WWW); LateUpdate; before each enabled camera
// renders, OnPreCull to the scripts of its object (Graphics.drawnInFrame lists what the frame drew); the Destroy calls.
// An exception thrown by a script's message is logged (Debug.LogException) and the loop goes on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        public const float FrameTime = 1f / 60;

        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<Object> toDestroy = new();
        internal static readonly List<(Object obj, float time)> timedDestroy = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        public static void RunFrames(int n) { for (int i = 0; i < n; i++) RunFrame(); }

        public static void RunFrame()
        {
            Time.frameCount++;
            Time.time = (float)(Time.frameCount / 60.0);
            Graphics.drawnInFrame.Clear();
            SceneManagement.SceneManager.LoadPending();
            for (int pass = 0; pass < 100 && behaviours.ToArray().Count(Start) > 0; pass++) { }
            // FixedUpdate runs exactly once per frame here. Unity runs it zero or more times per
            // frame, once for each fixed step of Time.fixedDeltaTime that the elapsed time covers.
            Each("FixedUpdate");
            Resume(true);
            Each("Update");
            Resume(false);
            Each("LateUpdate");
            foreach (var cam in Object.FindObjectsOfType<Camera>())
                if (cam.enabled)
                    foreach (var b in cam.GetComponents<MonoBehaviour>()) if (b.on && !b.destroyed) Send(b, "OnPreCull");
            foreach (var d in timedDestroy.ToArray())
                if (d.time <= Time.time + 1e-4f) { timedDestroy.Remove(d); Object.Destroy(d.obj); }
            for (int pass = 0; pass < 100 && toDestroy.Count > 0; pass++)
            {
                var list = toDestroy.ToArray();
                toDestroy.Clear();
                foreach (var o in list) DestroyNow(o);
            }
        }

        public static void Quit()
        {
            foreach (var b in behaviours.ToArray()) if (b && b.gameObject.activeInHierarchy) Send(b, "OnApplicationQuit");
            DestroyAll();
            PlayerPrefs.Save();
        }

        internal static void DestroyAll()
        {
            foreach (var g in GameObject.all.Where(g => g.tr.parentT == null).ToArray()) DestroyNow(g);
        }

        static bool Start(MonoBehaviour b)
        {
            if (b.started || !b.on) return false;
            b.started = true;
            if (Send(b, "Start") is IEnumerator e) b.StartCoroutine(e);
            return true;
        }

        static void Each(string message)
        {
            foreach (var b in behaviours.ToArray()) if (b.started && b.on && !b.destroyed) Send(b, message);
        }

        static void Resume(bool fixedStep)
        {
            // again while some routine ends: the routines that wait for it go on in the same frame
            for (bool again = true; again;)
            {
                again = false;
                foreach (var c in coroutines.ToArray())
                {
                    if (c.done) continue;
                    if (!c.owner || !c.owner.gameObject.activeInHierarchy) c.Stop();
                    else if (c.Ready(fixedStep)) { c.Run(); again |= c.done; }
                }
                coroutines.RemoveAll(c => c.done);
            }
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        internal static object Send(MonoBehaviour b, string name)
        {
            var m = Method(b.GetType(), name);
            try { return m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        // Brings the messages of the scripts of g and its children in line with their state: Awake once the object is
        // active, then OnEnable / OnDisable when "active and enabled" changes; coroutines stop when the object goes inactive.
        internal static void Refresh(GameObject g)
        {
            if (g.template) return;
            foreach (var c in g.comps.ToArray()) if (c is MonoBehaviour b) RefreshOne(b);
            foreach (var k in g.tr.kids.ToArray()) Refresh(k.gameObject);
        }

        internal static void RefreshOne(MonoBehaviour b)
        {
            var g = b.gameObject;
            if (b.destroyed || g.template) return;
            bool Active() => g.activeInHierarchy && !g.dying && !b.dying && !b.destroyed;
            if (Active() && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
            bool want = Active() && b.enabled && b.awoken;
            if (want != b.on) { b.on = want; Send(b, want ? "OnEnable" : "OnDisable"); }
            if (!Active()) foreach (var c in coroutines) if (c.owner == b) c.Stop();
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                var tree = new List<GameObject>();
                void Walk(GameObject x) { tree.Add(x); foreach (var k in x.tr.kids) Walk(k.gameObject); }
                Walk(g);
                foreach (var x in tree) x.dying = true;
                Refresh(g);
                foreach (var x in tree)
                    foreach (var b in x.comps.OfType<MonoBehaviour>().ToArray()) if (b.awoken && !b.destroyed) Send(b, "OnDestroy");
                g.tr.Attach(null);
                foreach (var x in tree)
                {
                    x.destroyed = true;
                    GameObject.all.Remove(x);
                    foreach (var c in x.comps) Gone(c);
                }
            }
            else if (o is Transform t) Debug.LogError($"Can't destroy Transform component of '{t.name}'.");
            else if (o is Component c)
            {
                c.dying = true;
                if (c is MonoBehaviour b) { RefreshOne(b); if (b.awoken) Send(b, "OnDestroy"); }
                c.gameObject.comps.Remove(c);
                Gone(c);
            }
            else o.destroyed = true;
        }

        static void Gone(Component c)
        {
            c.destroyed = true;
            if (c is not MonoBehaviour b) return;
            behaviours.Remove(b);
            foreach (var r in coroutines) if (r.owner == b) r.Stop();
        }
    }

    public static class Time
    {
        /// <summary>
        /// deltaTime is the constant 1/60 in this stub. In Unity it is the measured, time-scaled
        /// length of the last frame.
        /// </summary>
        public static float deltaTime => PlayerLoop.FrameTime;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// realtimeSinceStartup only advances with the simulated frames here. In Unity it is
        /// wall-clock time since startup, and it also moves forward within a frame.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float time) { seconds = time; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new();
        internal object wait;
        internal int frame;
        internal float until;
        internal bool done;

        internal Coroutine() { }

        internal void Stop() { done = true; stack.Clear(); }

        internal bool Ready(bool fixedStep)
        {
            if (Time.frameCount <= frame) return false;
            if (wait is WaitForFixedUpdate) return fixedStep;
            if (fixedStep) return false;
            return wait switch
            {
                WaitForSeconds or WaitForSecondsRealtime => Time.time >= until - 1e-4f,
                Coroutine c => c.done,
                WWW w => w.isDone,
                _ => true,
            };
        }

        // Runs the routine to its next yield; a yielded IEnumerator runs nested, at once.
        internal void Run()
        {
            while (stack.Count > 0)
            {
                var e = stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception x) { Debug.LogException(x); Stop(); return; }
                if (done) return;
                if (!more) { stack.Pop(); continue; }
                if (e.Current is IEnumerator nested) { stack.Push(nested); continue; }
                wait = e.Current;
                frame = Time.frameCount;
                until = Time.time + (wait is WaitForSeconds s ? s.seconds : wait is WaitForSecondsRealtime r ? r.seconds : 0);
                return;
            }
            done = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly string name;
        internal Scene(string name) { this.name = name; }
        public bool IsValid() => name != null && name == SceneManager.current;
        public GameObject[] GetRootGameObjects() =>
            IsValid() ? GameObject.all.Where(g => g.tr.parentT == null).ToArray() : new GameObject[0];
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> scenes = new();
        internal static string current;
        static string pending;

        public static void RegisterScene(string name, Action build) => scenes[name] = build;
        public static void LoadScene(string sceneName) => pending = sceneName;
        public static Scene GetSceneByName(string name) => new Scene(name);

        internal static void LoadPending()
        {
            if (pending == null) return;
            if (!scenes.TryGetValue(pending, out var build)) { Debug.LogError($"Scene '{pending}' couldn't be loaded: not registered."); pending = null; return; }
            PlayerLoop.DestroyAll();
            current = pending;
            pending = null;
            build();
        }
    }
}
