// Plain stand-in for the Unity engine: Resources.Load / LoadAll build prefabs and assets from JSON files.
//
// One file per prefab or asset: Resources.Load("Dialogs/Foo") reads <Resources.root>/Dialogs/Foo.json
// (root: the folder "Resources" beside the program, settable by the host). LoadAll(folder) loads every file
// under the folder and its subfolders, in path order. A file is loaded once; Load returns the same object after.
//
// A prefab (GameObject) is an object with "name" (its root is named after the file), "active" (default true),
// "layer" (default 0), "components" and "children" (GameObjects in the same form). Each component names its type
// by full name in "$type" (searched in the loaded assemblies: UnityEngine, VRSketch4, ...) and gives field values by
// field name (any access; a settable property also works, e.g. localPosition). Every GameObject has a Transform:
// list "UnityEngine.Transform" or "UnityEngine.RectTransform" only to set its values (localPosition, localRotation
// as [x,y,z,w], localScale; sizeDelta, pivot). Any other file is an asset (ScriptableObject, Material, ...): an
// object with "$type" and field values. Values:
//   number, string (also an enum by name), bool, null, [array] (array or List; or a struct built by its
//   constructor from numbers: Vector3 [x,y,z], Quaternion [x,y,z,w], Color [r,g,b,a], Vector2, Rect, ...),
//   {"ref": "Child/Grandchild"}   an object of the same prefab by its path from the root ("" is the root):
//                                 the GameObject, its Transform or its component of the field's type
//                                 (add "type": "Full.Type.Name" to pick another component),
//   {"asset": "Folder/Name"}      another file, through Resources.Load (a prefab's component for a component field),
//   {"blank": true}               a blank placeholder of the field's type, named after the field (missing art: Material, Mesh, Texture2D,
//                                 Sprite, Shader, AudioClip); {"blank": "UnityEngine.Texture2D"} names the type,
//   {field: value, ...}           a [Serializable] class or struct; a UnityEvent holds the calls set in the editor:
//                                 {"m_PersistentCalls": [{"m_Target": {"ref": ...}, "m_MethodName": "...", "m_IntArgument": 1}]}.
// Example, Resources/Tools/Model_Pencil.json:
//   { "name": "Model_Pencil", "components": [
//       { "$type": "UnityEngine.Transform", "localPosition": [0, 1.2, 0] },
//       { "$type": "VRSketch4.GrayTool", "toolName": "Pencil", "textHintColor": [1, 1, 1, 1],
//         "toolPrefab": { "ref": "Tip" }, "icon": { "blank": true }, "menu": { "asset": "UI/ToolMenu" } } ],
//     "children": [ { "name": "Tip", "active": false, "components": [ { "$type": "UnityEngine.MeshRenderer" } ] } ] }
// Loaded prefabs are templates: not in the scene, inactive in hierarchy, no messages, until Instantiate'd.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        public static string root = Path.Combine(AppContext.BaseDirectory, "Resources");
        static readonly Dictionary<string, Object> cache = new();
        static readonly Dictionary<string, Type> types = new();
        const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static Object Load(string path)
        {
            path = path.Replace('\\', '/');
            if (cache.TryGetValue(path, out var o)) return o;
            var file = Path.Combine(root, path + ".json");
            return File.Exists(file) ? Read(path, file) : null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(root, path);
            if (!Directory.Exists(dir)) return new T[0];
            return Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Load(Path.GetRelativePath(root, f)[..^5])).OfType<T>().ToArray();
        }

        static Object Read(string key, string file)
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var e = doc.RootElement;
            var name = Path.GetFileName(key);
            if (e.TryGetProperty("$type", out var ty))
            {
                var a = (Object)Activator.CreateInstance(TypeOf(ty.GetString()), true);
                a.name = name;
                cache[key] = a;
                Fill(a, e, null);
                return a;
            }
            var todo = new List<(object, JsonElement)>();
            var go = Build(e, name, todo);
            cache[key] = go;
            foreach (var (o, j) in todo) Fill(o, j, go);
            return go;
        }

        static GameObject Build(JsonElement e, string name, List<(object, JsonElement)> todo)
        {
            var comps = e.TryGetProperty("components", out var cs) ? cs.EnumerateArray().ToArray() : new JsonElement[0];
            var g = new GameObject(name ?? (e.TryGetProperty("name", out var n) ? n.GetString() : "GameObject"),
                comps.Any(c => c.GetProperty("$type").GetString() == "UnityEngine.RectTransform"), true);
            if (e.TryGetProperty("active", out var a)) g.selfActive = a.GetBoolean();
            if (e.TryGetProperty("layer", out var l)) g.layer = l.GetInt32();
            foreach (var c in comps)
            {
                var t = TypeOf(c.GetProperty("$type").GetString());
                todo.Add((typeof(Transform).IsAssignableFrom(t) ? g.tr : g.AddRaw(t), c));
            }
            if (e.TryGetProperty("children", out var ch))
                foreach (var k in ch.EnumerateArray()) Build(k, null, todo).tr.Attach(g.tr);
            return g;
        }

        static void Fill(object o, JsonElement e, GameObject root)
        {
            foreach (var p in e.EnumerateObject())
            {
                if (p.Name == "$type") continue;
                bool set = false;
                for (var t = o.GetType(); t != null && !set; t = t.BaseType)
                {
                    var f = t.GetField(p.Name, All);
                    var pr = f == null ? t.GetProperty(p.Name, All) : null;
                    if (f != null) f.SetValue(o, Value(p.Value, f.FieldType, root, p.Name));
                    else if (pr != null && pr.CanWrite) pr.SetValue(o, Value(p.Value, pr.PropertyType, root, p.Name));
                    else continue;
                    set = true;
                }
                if (!set) throw new Exception($"Resources: {o.GetType()} has no field '{p.Name}'");
            }
        }

        static object Value(JsonElement v, Type t, GameObject root, string field = "")
        {
            switch (v.ValueKind)
            {
                case JsonValueKind.Null: return null;
                case JsonValueKind.True: case JsonValueKind.False: return v.GetBoolean();
                case JsonValueKind.String: return t.IsEnum ? Enum.Parse(t, v.GetString()) : v.GetString();
                case JsonValueKind.Number:
                    return t.IsEnum ? Enum.ToObject(t, v.GetInt64()) : Convert.ChangeType(v.GetDouble(), t, CultureInfo.InvariantCulture);
                case JsonValueKind.Array:
                    var items = v.EnumerateArray().ToArray();
                    if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                        var arr = Array.CreateInstance(et, items.Length);
                        for (int i = 0; i < items.Length; i++) arr.SetValue(Value(items[i], et, root), i);
                        return t.IsArray ? arr : Activator.CreateInstance(t, arr);
                    }
                    var ctor = t.GetConstructors().First(c => c.GetParameters().Length == items.Length && c.GetParameters().All(p => p.ParameterType.IsPrimitive));
                    return ctor.Invoke(ctor.GetParameters().Select((p, i) => Convert.ChangeType(items[i].GetDouble(), p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
            }
            Type Pt() => v.TryGetProperty("type", out var pt) ? TypeOf(pt.GetString()) : t;
            if (v.TryGetProperty("ref", out var r))
                return Pick(r.GetString() == "" ? root : root?.tr.Find(r.GetString())?.gameObject, Pt());
            if (v.TryGetProperty("asset", out var a)) return Pick(Load(a.GetString()), Pt());
            if (v.TryGetProperty("blank", out var b))
            {
                var blank = Activator.CreateInstance(b.ValueKind == JsonValueKind.String ? TypeOf(b.GetString()) : t, true);
                if (blank is Object bo) bo.name = field;        // named after the field, as the art's file would name it
                return blank;
            }
            var o = Activator.CreateInstance(t, true);
            Fill(o, v, root);
            return o;
        }

        static object Pick(Object o, Type t)
        {
            if (o is null || t.IsInstanceOfType(o)) return o;
            if (o is GameObject g) return g.GetComponent(t);
            return o is Component c && t == typeof(GameObject) ? c.gameObject : null;
        }

        static Type TypeOf(string name)
        {
            if (types.TryGetValue(name, out var t)) return t;
            t = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(name)).FirstOrDefault(x => x != null)
                ?? Type.GetType(name + ", VRSketch4") ?? throw new Exception("Resources: unknown type " + name);
            return types[name] = t;
        }
    }
}
