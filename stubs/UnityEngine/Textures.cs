// Stand-in for the Unity engine's textures, sprites and sprite renderers; PNG work goes to StbImageSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Pixels are kept bottom row first, as in the engine.</summary>
    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mip chain arguments are ignored: pixels are always kept as one
            // Color32 each, whereas Unity stores them in the format asked for.
            Resize(width, height, new Color32[width * height]);
        }

        internal void Resize(int w, int h, Color32[] pixels)
        {
            width = w;
            height = h;
            _pixels = pixels;
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped here, whereas Unity clamps or repeats
            // them according to the wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height)
                _pixels[y * width + x] = color;
        }

        /// <summary>
        /// Always clamps, even with the Repeat wrap mode, under which Unity would wrap the
        /// coordinates around.
        /// </summary>
        public Color GetPixel(int x, int y) =>
            _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != width * height)
                throw new ArgumentException("Array size must be width * height.");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        public void Apply() { }

        internal Color32[] Pixels => _pixels;
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG data into the texture, resizing it; false on bad data.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null)
                return false;
            var pixels = new Color32[image.Width * image.Height];
            for (int row = 0; row < image.Height; row++)
            {
                int src = (image.Height - 1 - row) * image.Width * 4;
                for (int x = 0; x < image.Width; x++, src += 4)
                    pixels[row * image.Width + x] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
            }
            tex.Resize(image.Width, image.Height, pixels);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width;
            int h = tex.height;
            var data = new byte[w * h * 4];
            Color32[] pixels = tex.Pixels;
            for (int row = 0; row < h; row++)
            {
                int dst = (h - 1 - row) * w * 4;
                for (int x = 0; x < w; x++, dst += 4)
                {
                    Color32 c = pixels[row * w + x];
                    data[dst] = c.r;
                    data[dst + 1] = c.g;
                    data[dst + 2] = c.b;
                    data[dst + 3] = c.a;
                }
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Renderer : Component { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
    }
}
