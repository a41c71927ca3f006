// Plain stand-in for the Unity engine: drawing calls draw nothing (the meshes given are listed); render settings are kept.
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The draw calls ignore matrices, layer, camera and property block and record one entry per
    /// call: count 1 for DrawMesh, the passed count for DrawMeshInstanced.
    /// </summary>
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum ShadowProjection { CloseFit, StableFit }

    public static class Graphics
    {
        // what DrawMesh and DrawMeshInstanced were given in the frame (the player loop starts a new list each frame)
        public static readonly System.Collections.Generic.List<(Mesh mesh, Material material, int count, bool instanced)> drawnInFrame = new();

        /// <summary>
        /// Blit and CopyTexture leave the destination unchanged here, unlike Unity, which copies
        /// pixels into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void CopyTexture(Texture src, int srcElement, int srcMip, int srcX, int srcY, int srcWidth, int srcHeight,
            Texture dst, int dstElement, int dstMip, int dstX, int dstY) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true) =>
            drawnInFrame.Add((mesh, material, 1, false));
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes = true) =>
            drawnInFrame.Add((mesh, material, 1, false));
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true,
            int layer = 0, Camera camera = null) =>
            drawnInFrame.Add((mesh, material, count, true));
    }

    public static class GL
    {
        public const int LINES = 1, TRIANGLES = 4, QUADS = 7;
        public static bool sRGBWrite { get; set; }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void LoadOrtho() { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientSkyColor { get; set; }
        public static Material skybox { get; set; }
    }

    public static class QualitySettings
    {
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.StableFit;
    }
}
