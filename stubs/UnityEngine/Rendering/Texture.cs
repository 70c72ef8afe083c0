// Stand-in for Unity's textures, Sprite and ScreenCapture, written here from the game's callers; not the maker's code.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>Pixel layouts the game asks for.</summary>
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    /// <summary>Render texture layouts the game asks for.</summary>
    public enum RenderTextureFormat { ARGB32 = 0 }

    /// <summary>Texture sampling filter (held only).</summary>
    public enum FilterMode { Point = 0, Bilinear = 1 }

    /// <summary>Texture wrapping (held only).</summary>
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    /// <summary>A texture: its size and pixels (rows from the bottom, as in Unity).</summary>
    public class Texture : Object
    {
        [NonSerialized] internal Color32[] pixels = new Color32[0];
        internal int w, h;

        public int width => w;
        public int height => h;
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;

        internal void Allocate(int width, int height)
        {
            w = width;
            h = height;
            pixels = new Color32[width * height];
        }
    }

    /// <summary>A readable texture whose pixels the game sets, reads and encodes.</summary>
    public class Texture2D : Texture
    {
        private readonly TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        [NonSerialized] private bool readable = true;

        public bool isReadable => readable;

        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>Nothing to upload: the pixels are already where they are read from; they may stop being readable.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => readable &= !makeNoLongerReadable;

        /// <summary>Raw bytes in the texture's format (RGBA32 here: four bytes a pixel, rows from the bottom).</summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < pixels.Length && i * 4 + 3 < data.Length; i++)
                pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        /// <summary>Copies a block of RenderTexture.active (blank when none) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    pixels[dy * w + dx] = rt && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height ? rt.pixels[sy * rt.width + sx] : default;
                }
        }

        public byte[] EncodeToPNG() => ImageCodec.Png(w, h, pixels, format != TextureFormat.RGB24);
        public byte[] EncodeToJPG(int quality) => ImageCodec.Jpeg(w, h, pixels, quality);
    }

    /// <summary>A render target; nothing is drawn into it, so its pixels stay blank.</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) => Allocate(width, height);
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Allocate(width, height);

        public void Release() { }
    }

    /// <summary>How a sprite's mesh is built (held only).</summary>
    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    /// <summary>A region of a texture drawn by UI images, with its 9-slice border.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
            => new Sprite { texture = texture, rect = rect, border = border, name = texture ? texture.name : "" };
    }

    /// <summary>Screenshots of a screen where nothing is drawn: real images of its blank pixels.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            var tex = CaptureScreenshotAsTexture();
            File.WriteAllBytes(filename, tex.EncodeToPNG());
        }

        /// <summary>The screen as an opaque black texture (nothing is drawn on it).</summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize = 1)
        {
            var tex = new Texture2D(Screen.width * Math.Max(1, superSize), Screen.height * Math.Max(1, superSize), TextureFormat.RGBA32, false);
            Array.Fill(tex.pixels, new Color32(0, 0, 0, 255));
            return tex;
        }

        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
            => Array.Fill(renderTexture.pixels, new Color32(0, 0, 0, 255));
    }
}
