// Plain stand-in for the Unity engine: Object (fake null, Instantiate as a deep copy, Destroy), Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal string nm = "";
        [NonSerialized] internal bool destroyed, dying;

        Object Named => (this as Component)?.gameObject ?? this;
        public string name { get => Named.nm; set => Named.nm = value; }

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object x ? this == x : o == null && !this;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, true);

        public static void Destroy(Object obj, float t = 0)
        {
            if (!obj) return;
            if (t > 0) PlayerLoop.timedDestroy.Add((obj, Time.time + t));
            else if (!PlayerLoop.toDestroy.Contains(obj)) PlayerLoop.toDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => PlayerLoop.DestroyNow(obj);

        public static T FindObjectOfType<T>() where T : Object => Found<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Found<T>().ToArray();
        static IEnumerable<T> Found<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.comps.Prepend<Object>(g)).OfType<T>();

        // ---- Instantiate: components and their serialized fields are copied; references inside the copy point at the copy.
        static Object Clone(Object original, Transform parent, bool hasParent)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var a = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, a, map, 0);
                a.name = original.name + "(Clone)";
                return a;
            }
            bool tmpl = hasParent && parent && parent.gameObject.template;
            var pairs = new List<(Component, Component)>();
            var root = CloneGO(src, map, pairs, tmpl);
            foreach (var (s, d) in pairs) CopyFields(s, d, map, 0);
            root.name = src.name + "(Clone)";
            if (hasParent && parent) root.tr.Attach(parent);
            else { root.tr.localPosition = src.tr.position; root.tr.localRotation = src.tr.rotation; }
            PlayerLoop.Refresh(root);
            return original is Component ? (Object)map[original] : root;
        }

        static GameObject CloneGO(GameObject s, Dictionary<object, object> map, List<(Component, Component)> pairs, bool tmpl)
        {
            var g = new GameObject(s.nm, s.tr is RectTransform, tmpl) { layer = s.layer, selfActive = s.selfActive };
            map[s] = g;
            foreach (var c in s.comps)
            {
                var d = c is Transform ? g.tr : g.AddRaw(c.GetType());
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var k in s.tr.kids) CloneGO(k.gameObject, map, pairs, tmpl).tr.Attach(g.tr);
            return g;
        }

        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new();
        static readonly Dictionary<Type, bool> serCache = new();

        // Unity's rule: public or [SerializeField] fields of serializable types. In the engine's own classes the
        // serialized state is also held in m_ fields and auto-property backing fields.
        static FieldInfo[] Serialized(Type type)
        {
            if (fieldCache.TryGetValue(type, out var r)) return r;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || !IsSerializable(f.FieldType)) continue;
                    bool marked = f.IsPublic || f.IsDefined(typeof(SerializeField));
                    if (t.Assembly == engine ? marked || f.Name.StartsWith("m_") || f.Name.EndsWith("k__BackingField") : marked && !f.IsInitOnly)
                        list.Add(f);
                }
            return fieldCache[type] = list.ToArray();
        }

        static bool IsSerializable(Type t)
        {
            if (serCache.TryGetValue(t, out var ok)) return ok;
            serCache[t] = false;
            // Every value type counts as serializable here, so Instantiate copies struct fields
            // even when the struct has no [Serializable]. Unity serializes only primitives, enums,
            // its own structs and structs marked [Serializable], and does not copy other struct
            // fields.
            if (t.IsArray) ok = t.GetArrayRank() == 1 && IsSerializable(t.GetElementType());
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) ok = IsSerializable(t.GetGenericArguments()[0]);
            else ok = t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t) ||
                      (t.IsClass && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t) && (t.IsDefined(typeof(SerializableAttribute)) || t.Assembly == engine));
            return serCache[t] = ok;
        }

        static void CopyFields(object s, object d, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Serialized(s.GetType())) f.SetValue(d, CopyValue(f.GetValue(s), map, depth));
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || v is string || v.GetType().IsValueType) return v;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (depth > 10) return null;
            if (v is Array a)
            {
                var r = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), map, depth + 1), i);
                return r;
            }
            if (v is IList l && v.GetType().IsGenericType)
            {
                var r = (IList)Activator.CreateInstance(v.GetType());
                foreach (var x in l) r.Add(CopyValue(x, map, depth + 1));
                return r;
            }
            var t = v.GetType();
            var c = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, c, map, depth + 1);
            return c;
        }
    }

    public class Component : Object
    {
        [ThreadStatic] internal static GameObject creating;
        [NonSerialized] GameObject go;

        public Component() { go = creating; }

        public GameObject gameObject => go;
        public Transform transform => go.tr;

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        public void SendMessageUpwards(string methodName, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool found = false;
            for (var t = transform; t != null; t = t.parentT)
                foreach (var b in t.gameObject.comps.OfType<MonoBehaviour>().ToArray())
                    if (PlayerLoop.Method(b.GetType(), methodName) != null) { found = true; PlayerLoop.Send(b, methodName); }
            if (!found && options == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (this is MonoBehaviour b) PlayerLoop.RefreshOne(b); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started, on;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine { owner = this };
            c.stack.Push(routine);
            PlayerLoop.coroutines.Add(c);
            c.Run();
            return c;
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();

        public static void print(object message) => Debug.Log(message);
    }

    public class ScriptableObject : Object { }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// The tooltip text is dropped in this stub. Unity keeps it in the attribute's tooltip field.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MultilineAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }
}
