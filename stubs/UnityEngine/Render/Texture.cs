// Stand-in for UnityEngine's Texture and Texture2D: a size, sampling modes and a real Color array of pixels.
using System;

namespace UnityEngine
{
    public class Texture : Object
    {
        internal int texWidth;
        internal int texHeight;
        internal Color[] pixels = new Color[0];

        internal Texture()
        {
        }

        public int width => texWidth;

        public int height => texHeight;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Resize(int w, int h)
        {
            texWidth = Math.Max(0, w);
            texHeight = Math.Max(0, h);
            pixels = new Color[texWidth * texHeight];
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored, so no mip levels exist here; Unity allocates them when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        public TextureFormat format { get; private set; }

        public bool isReadable { get; private set; } = true;

        public bool imageLoaded { get; private set; }

        internal void LoadedFromImage(int w, int h, bool markNonReadable)
        {
            Resize(w, h);
            isReadable = !markNonReadable;
            imageLoaded = true;
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])pixels.Clone();
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            // Coordinates outside the texture are ignored here; Unity clamps or repeats them
            // according to wrapMode.
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                pixels[y * width + x] = color;
            }
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            Array.Copy(colors, pixels, pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < pixels.Length)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 c = colors[i];
                pixels[i] = new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
            }
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            int sx = (int)source.x;
            int sy = (int)source.y;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int dx = destX + x;
                    int dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height)
                    {
                        continue;
                    }
                    // With no active render texture the pixels come out opaque black here, whereas
                    // Unity reads from the screen.
                    Color c = new Color(0f, 0f, 0f, 1f);
                    if (from != null && sx + x < from.width && sy + y < from.height && sx + x >= 0 && sy + y >= 0)
                    {
                        c = from.pixels[(sy + y) * from.width + sx + x];
                    }
                    pixels[dy * width + dx] = c;
                }
            }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            }
        }
    }
}
