// Plain stand-in for the Unity engine: textures keep their size and pixels; pixels read back are blank.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, Default = 7 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = value; }
    }

    public class Sprite : Object
    {
        protected Sprite() { }
        public Texture2D texture { get; internal set; }
    }

    public class Texture2D : Texture
    {
        Color[] px;
        Color fill;
        public TextureFormat format { get; private set; }

        protected Texture2D() : this(2, 2) { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; format = textureFormat; }

        static Texture2D white;
        public static Texture2D whiteTexture => white ??= new Texture2D(4, 4) { fill = Color.white, name = "UnityWhite" };

        public Color GetPixel(int x, int y)
        {
            if (px == null) return fill;
            // Out-of-range coordinates are always clamped, whatever wrapMode holds, unlike Unity,
            // which clamps or repeats them by the wrap mode.
            x = Math.Clamp(x, 0, width - 1); y = Math.Clamp(y, 0, height - 1);
            return px[y * width + x];
        }
        public void SetPixel(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            if (px == null) { px = new Color[width * height]; Array.Fill(px, fill); }
            px[y * width + x] = c;
        }
        /// <summary>
        /// Does nothing here, where Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        /// <summary>
        /// Takes nothing from RenderTexture.active as Unity does: a texture never written to turns
        /// wholly black, else the source area is written black.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            if (px == null) { fill = Color.black; return; }
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.black);
        }

        /// <summary>
        /// Only the size is read, from the PNG header or a JPEG frame marker; unlike Unity, no
        /// pixels are decoded, and they read back as the default color.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            int w = 0, h = 0;
            if (data.Length > 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            { w = BE(data, 16, 4); h = BE(data, 20, 4); }
            else if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
                for (int i = 2; i + 9 < data.Length && data[i] == 0xFF; i += 2 + BE(data, i + 2, 2))
                {
                    int m = data[i + 1];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = BE(data, i + 5, 2); w = BE(data, i + 7, 2); break; }
                }
            if (w <= 0 || h <= 0) return false;
            width = w; height = h; px = null; fill = default;
            return true;
        }

        static int BE(byte[] d, int at, int n) { int v = 0; for (int i = 0; i < n; i++) v = v << 8 | d[at + i]; return v; }

        // A valid baseline grayscale JPEG of the texture's size, every block a flat mid-gray.
        public byte[] EncodeToJPG(int quality = 75)
        {
            var o = new MemoryStream();
            void W(params int[] b) { foreach (int x in b) o.WriteByte((byte)x); }
            W(0xFF, 0xD8);
            W(0xFF, 0xDB, 0, 67, 0); for (int i = 0; i < 64; i++) W(1);
            W(0xFF, 0xC0, 0, 11, 8, height >> 8, height & 255, width >> 8, width & 255, 1, 1, 0x11, 0);
            W(0xFF, 0xC4, 0, 20, 0x00, 1); for (int i = 0; i < 15; i++) W(0); W(0);
            W(0xFF, 0xC4, 0, 20, 0x10, 1); for (int i = 0; i < 15; i++) W(0); W(0);
            W(0xFF, 0xDA, 0, 8, 1, 1, 0x00, 0, 63, 0);
            long bits = 2L * ((width + 7) / 8) * ((height + 7) / 8);
            for (long i = 0; i < bits / 8; i++) W(0);
            if (bits % 8 != 0) W(0xFF >> (int)(bits % 8));
            W(0xFF, 0xD9);
            return o.ToArray();
        }
    }

    public struct RenderTextureDescriptor
    {
        public int width, height, depthBufferBits;
        public RenderTextureFormat colorFormat;
        public bool sRGB;
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        { this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits; sRGB = false; }
    }

    public class RenderTexture : Texture
    {
        public RenderTextureDescriptor descriptor;
        public static RenderTexture active { get; set; }

        protected RenderTexture() : this(256, 256, 24) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
            : this(new RenderTextureDescriptor(width, height, format, depth)) { }
        public RenderTexture(RenderTexture source) : this(source.descriptor) { }
        public RenderTexture(RenderTextureDescriptor desc) { descriptor = desc; }

        public override int width { get => descriptor.width; set => descriptor.width = value; }
        public override int height { get => descriptor.height; set => descriptor.height = value; }
        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Makes a new texture on each call, unlike Unity, which reuses released ones;
        /// ReleaseTemporary does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default) =>
            new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }
}
