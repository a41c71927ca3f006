/*
 * Reads a GPU texture back into a new CPU-side Texture2D without mipmaps. A RenderTexture is read
 * directly: it becomes the active render target, ReadPixels copies it, and the previous target is
 * put back. Any other Texture is first blitted into a temporary ARGB32 RenderTexture, goes through
 * that same path, and the temporary is released afterwards.
 */
using UnityEngine;

namespace VRSketch4
{
    public static class CopyTextureFromGPU
    {
        //
        // Copied from https://forum.unity.com/threads/application-screencapture-failure-on-oculus-go.572203/
        // and https://answers.unity.com/questions/1125355/texture2d-readpixels-and-copytexture-stall-at-four.html
        // See also https://forum.unity.com/threads/solved-converting-rendertexture-to-texture2d.44127/
        //
        public static Texture2D CopyTexture(RenderTexture source, TextureFormat target_format = TextureFormat.RGB24,
                                            bool apply = true)
        {
            Texture2D img = new Texture2D(source.width, source.height, target_format, false);
            // ReadPixels copies from whatever RenderTexture is active, so the caller's active
            // target is saved here and restored before returning.
            RenderTexture sav_active_RenderTexture = RenderTexture.active;
            RenderTexture.active = source;
            img.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            if (apply)
                img.Apply();
            RenderTexture.active = sav_active_RenderTexture;
            return img;
        }

        public static Texture2D CopyTexture(Texture source, TextureFormat target_format = TextureFormat.RGB24,
                                            bool apply = true)
        {
            RenderTexture rt_source = source as RenderTexture;
            if (rt_source != null)
                return CopyTexture(rt_source, target_format, apply);

            RenderTexture rt = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            GL.sRGBWrite = true;
            Graphics.Blit(source, rt);
            Texture2D img = CopyTexture(rt, target_format, apply);
            RenderTexture.ReleaseTemporary(rt);

            return img;
        }
    }
}
