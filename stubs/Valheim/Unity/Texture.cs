// Stand-in for Unity's Texture, Texture2D and RenderTexture: nothing is drawn; each texture keeps its pixels as
// Color values, row by row from the bottom-left corner. Sampling (used by Graphics.Blit) follows filterMode
// (Point: nearest texel; Bilinear/Trilinear: bilinear between texel centres) and wrapMode (Repeat or Clamp).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public partial class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        internal void Resize(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException($"Texture size {width}x{height} must be positive.");
            w = width; h = height; pixels = new Color[width * height];
        }
        /// <summary>
        /// Only Clamp is handled as a distinct mode; Mirror and MirrorOnce fall through to
        /// repeating, while Unity mirrors the texture for them.
        /// </summary>
        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Clamp ? Math.Clamp(i, 0, n - 1) : ((i % n) + n) % n;
        internal Color Texel(int x, int y) => pixels[Wrap(y, h) * w + Wrap(x, w)];
        // Samples at texture coordinates (0..1 across the whole texture).
        internal Color Sample(float u, float v)
        {
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(u * w), (int)Math.Floor(v * h));
            float x = u * w - .5f, y = v * h - .5f; int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y); float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(Texel(x0, y0), Texel(x0 + 1, y0), fx), Color.Lerp(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), fx), fy);
        }
    }

    public partial class Texture2D : Texture
    {
        public bool isReadable { get; private set; } = true;
        static Texture2D white;
        public static Texture2D whiteTexture => white ? white : (white = new Texture2D(4, 4) { name = "UnityWhite" });
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mipChain arguments are ignored: every texture stores float Color values
        /// with no mip levels, while Unity keeps the given format and, with mipChain, builds a mip
        /// chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
            Array.Fill(pixels, Color.white);
        }
        void Readable() { if (!isReadable) throw new InvalidOperationException($"Texture '{name}' is not readable."); }
        public Color GetPixel(int x, int y) { Readable(); return Texel(x, y); }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public void SetPixels(Color[] colors)
        {
            Readable(); if (colors.Length != pixels.Length) throw new ArgumentException($"SetPixels on '{name}': {colors.Length} colours for {pixels.Length} pixels.");
            pixels = (Color[])colors.Clone();
        }
        /// <summary>
        /// No upload happens here and Sample reads pixels directly, so SetPixels changes are
        /// visible to Blit even without Apply; in Unity they reach the GPU only after Apply.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { Readable(); if (makeNoLongerReadable) isReadable = false; }
        // Copies a rectangle of RenderTexture.active (pixel coordinates from its bottom-left) into this texture at destX, destY.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active RenderTexture this stub throws, while Unity reads from the screen's
            // back buffer instead.
            Readable(); RenderTexture from = RenderTexture.active;
            if (!from) throw new InvalidOperationException("ReadPixels needs an active RenderTexture.");
            int sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    pixels[ty * width + tx] = from.pixels[fy * from.width + fx];
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        static readonly List<RenderTexture> pool = new();
        public static RenderTexture active { get; set; }
        public int depth { get; }
        public RenderTextureFormat format { get; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        { Resize(width, height); this.depth = depth; this.format = format; wrapMode = TextureWrapMode.Clamp; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            // Released textures stay in this pool for the rest of the run, while Unity frees
            // temporary render textures that go unused for a few frames.
            var rt = pool.Find(t => t && t.width == width && t.height == height && t.depth == depthBuffer && t.format == format);
            if (rt) { pool.Remove(rt); return rt; }
            return new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer " + width + "x" + height };
        }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp && !pool.Contains(temp)) pool.Add(temp); }
    }
}
