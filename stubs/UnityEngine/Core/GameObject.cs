// Plain stand-in for the Unity engine: GameObject (components, active state, Find, CreatePrimitive).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only Sphere exists here. Unity's PrimitiveType also has Capsule, Cylinder, Cube, Plane and
    /// Quad.
    /// </summary>
    public enum PrimitiveType { Sphere }

    public sealed class GameObject : Object
    {
        // Every GameObject of the scene, in creation order. Templates (prefabs loaded by Resources) are not in it.
        internal static readonly List<GameObject> all = new();

        [NonSerialized] internal readonly List<Component> comps = new();
        [NonSerialized] internal Transform tr;
        [NonSerialized] internal bool selfActive = true, template;

        public GameObject(string name) : this(name, false, false) { }

        internal GameObject(string name, bool rect, bool template)
        {
            nm = name;
            this.template = template;
            if (!template) all.Add(this);
            tr = (Transform)AddRaw(rect ? typeof(RectTransform) : typeof(Transform));
        }

        public Transform transform => tr;
        public int layer { get; set; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !template && ActiveChain;
        internal bool ActiveChain => selfActive && (tr.parentT == null || tr.parentT.gameObject.ActiveChain);

        public void SetActive(bool value)
        {
            if (value == selfActive) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (was != activeInHierarchy) PlayerLoop.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = AddRaw(type);
            if (c is MonoBehaviour b) PlayerLoop.RefreshOne(b);
            return c;
        }

        internal Component AddRaw(Type type)
        {
            Component.creating = this;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                comps.Add(c);
                if (c is MonoBehaviour b && !template) PlayerLoop.behaviours.Add(b);
                return c;
            }
            finally { Component.creating = null; }
        }

        public T GetComponent<T>() { foreach (var c in comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) => comps.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => InChildren<T>(includeInactive).ToArray();

        IEnumerable<T> InChildren<T>(bool inactive)
        {
            if (!inactive && !ActiveChain) yield break;
            foreach (var c in comps) if (c is T t) yield return t;
            foreach (var k in tr.kids.ToArray())
                foreach (var t in k.gameObject.InChildren<T>(inactive)) yield return t;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = tr; t != null; t = t.parentT)
                if (t.gameObject.ActiveChain)
                    foreach (var c in t.gameObject.comps) if (c is T r) return r;
            return default;
        }

        // Among the active objects of the scene; a name with '/' is a path ("a/b" ends with a child b of a; "/a/b" starts at a root).
        public static GameObject Find(string name)
        {
            var parts = name.Split('/');
            bool rooted = name.StartsWith("/");
            return all.FirstOrDefault(g => g.activeInHierarchy && Matches(g.tr, parts, parts.Length - 1, rooted));
        }

        static bool Matches(Transform t, string[] parts, int i, bool rooted)
        {
            if (i < 0 || parts[i] == "") return !rooted || t == null;
            return t != null && t.gameObject.nm == parts[i] && Matches(t.parentT, parts, i - 1, rooted);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // The mesh is a new empty Mesh, and the renderer gets no material. Unity gives the
            // built-in sphere mesh and the default material.
            g.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            g.AddComponent<MeshRenderer>();
            g.AddComponent<SphereCollider>();
            return g;
        }
    }
}
