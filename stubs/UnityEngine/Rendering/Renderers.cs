// Plain stand-in for the Unity engine: renderers, cameras and canvases hold their settings and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] m_Materials = new Material[0];
        List<Material> own = new List<Material>();

        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = value.ToArray(); }
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }
        Material Own(int i)
        {
            var m = m_Materials[i];
            if (m != null && !own.Contains(m)) { m_Materials[i] = m = new Material(m) { name = m.name + " (Instance)" }; own.Add(m); }
            return m;
        }
        public Material material { get => m_Materials.Length > 0 ? Own(0) : null; set { sharedMaterial = value; own.Add(value); } }
        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones = new Transform[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        Mesh own;
        public Mesh mesh
        {
            get { if (sharedMesh != null && sharedMesh != own) sharedMesh = own = sharedMesh.Copy(); return sharedMesh; }
            set => sharedMesh = own = value;
        }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public RenderTexture targetTexture;
    }

    public class Canvas : Behaviour { }

    public class CanvasRenderer : Component
    {
        public Mesh mesh;
        public Material[] materials = new Material[0];
        public Texture texture;
        public Color color = Color.white;
        public int materialCount { get => materials.Length; set => Array.Resize(ref materials, value); }
        public void SetMesh(Mesh m) => mesh = m;
        public void SetMaterial(Material m, int index) => materials[index] = m;
        public void SetTexture(Texture t) => texture = t;
        public void SetColor(Color c) => color = c;
        public Color GetColor() => color;
    }
}
