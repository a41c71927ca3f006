// Plain stand-in for the Unity engine: materials and shaders keep their properties, nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Shaders are cached by name, property ids count up from 1 by first request, and each material
    /// keeps its own property dictionaries.
    /// </summary>
    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, Vector4> globals = new Dictionary<int, Vector4>();
        internal static readonly HashSet<string> keywords = new HashSet<string>();

        protected Shader() { }
        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// An unknown name gives a new shader here, unlike Unity, which returns null.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!found.TryGetValue(name, out var s)) found[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
        public static void EnableKeyword(string k) => keywords.Add(k);
        public static void DisableKeyword(string k) => keywords.Remove(k);
        public static void SetGlobalVector(int id, Vector4 v) => globals[id] = v;
        public static void SetGlobalVector(string name, Vector4 v) => globals[PropertyToID(name)] = v;
    }

    public class MaterialPropertyBlock { }

    public class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        int queue = -1;

        protected Material() : this(Shader.Find("Standard")) { }
        public Material(Shader shader) { this.shader = shader; colors["_Color"] = Color.white; }
        public Material(Material source) { shader = source.shader; queue = source.queue; name = source.name; CopyPropertiesFromMaterial(source); }

        public Shader shader { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void SetColor(string n, Color c) => colors[n] = c;
        public Color GetColor(string n) => colors.TryGetValue(n, out var c) ? c : Color.white;
        public void SetFloat(string n, float f) => floats[n] = f;
        public float GetFloat(string n) => floats.TryGetValue(n, out var f) ? f : 0f;
        public void SetTexture(string n, Texture t) => textures[n] = t;
        public Texture GetTexture(string n) => textures.TryGetValue(n, out var t) ? t : null;
        /// <summary>
        /// Unity asks whether the shader declares the property; here only properties set on the
        /// material count.
        /// </summary>
        public bool HasProperty(string n) => colors.ContainsKey(n) || floats.ContainsKey(n) || textures.ContainsKey(n);
        public bool SetPass(int pass) => true;

        public void CopyPropertiesFromMaterial(Material m)
        {
            colors = new Dictionary<string, Color>(m.colors);
            floats = new Dictionary<string, float>(m.floats);
            textures = new Dictionary<string, Texture>(m.textures);
        }
    }
}
