// Stand-in for the Unity engine: textures, sprites, PNG conversion and canvas.
using System;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color32[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color32[width * height];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(205, 205, 205, 255);
        }
        static Texture2D Solid(Color32 c, string n) { var t = new Texture2D(4, 4) { name = n }; Array.Fill(t.pixels, c); return t; }
        static Texture2D _white, _black;
        public static Texture2D whiteTexture => _white ? _white : (_white = Solid(new Color32(255, 255, 255, 255), "white"));
        public static Texture2D blackTexture => _black ? _black : (_black = Solid(new Color32(0, 0, 0, 255), "black"));
        public bool isReadable { get; internal set; } = true;
        internal Color32[] Readable => isReadable ? pixels : throw new UnityException("Texture '" + name + "' is not readable");
        public Color32[] GetPixels32() => (Color32[])Readable.Clone();
        public void SetPixels32(Color32[] p) { if (p.Length != pixels.Length) throw new ArgumentException("pixel count"); pixels = (Color32[])p.Clone(); }
        /// <summary>
        /// Out-of-range coordinates are always clamped here, unlike Unity, which clamps or repeats
        /// them by the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => Readable[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        /// <summary>
        /// This stub writes whether or not isReadable is set, unlike Unity, which throws on a
        /// texture that is not readable.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Apply uploads the changed pixels to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; return true; }
        public byte[] EncodeToPNG() => ImageConversion.EncodeToPNG(this);
        public bool LoadImage(byte[] data) => ImageConversion.LoadImage(this, data);
    }

    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(Texture2D t)
        {
            var b = PngBuilder.Create(t.width, t.height, true);
            for (int y = 0; y < t.height; y++)
                for (int x = 0; x < t.width; x++) { var p = t.Readable[y * t.width + x]; b.SetPixel(new Pixel(p.r, p.g, p.b, p.a, false), x, t.height - 1 - y); }
            return b.Save();
        }
        public static bool LoadImage(Texture2D t, byte[] data)
        {
            Png png;
            try { png = Png.Open(new MemoryStream(data)); } catch { return false; }
            t.Reinitialize(png.Width, png.Height); t.isReadable = true;
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++) { var p = png.GetPixel(x, png.Height - 1 - y); t.pixels[y * png.Width + x] = new Color32(p.R, p.G, p.B, p.A); }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture ? texture.name : "" };
        /// <summary>
        /// The pixelsPerUnit argument is ignored here, unlike Unity, which keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public sealed class Canvas : Behaviour
    {
        public static event Action willRenderCanvases;
        internal static void FireWillRender() => willRenderCanvases?.Invoke();
        public float referencePixelsPerUnit { get; set; } = 100;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
