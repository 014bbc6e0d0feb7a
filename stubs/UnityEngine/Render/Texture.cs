// Stand-in for Unity's runtime (headless): Texture, Texture2D (keeps its pixels, RGBA 8 bits, row 0 at
// the bottom as Unity stores them), RenderTexture (no pixels: nothing renders into it), Graphics.Blit
// and ScreenCapture (the screen that was never rendered: black).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;
        private FilterMode m_FilterMode = FilterMode.Bilinear;
        private TextureWrapMode m_WrapMode = TextureWrapMode.Repeat;

        protected Texture()
        {
        }

        public int width
        {
            get { return m_Width; }
        }

        public int height
        {
            get { return m_Height; }
        }

        public FilterMode filterMode
        {
            get { return m_FilterMode; }
            set { m_FilterMode = value; }
        }

        public TextureWrapMode wrapMode
        {
            get { return m_WrapMode; }
            set { m_WrapMode = value; }
        }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_WhiteTexture;

        internal Color32[] m_Pixels;
        internal TextureFormat m_Format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative.");
            m_Width = width;
            m_Height = height;
            m_Format = textureFormat;
            m_Pixels = new Color32[width * height];
        }

        // Unity's 4x4 white texture, shared.
        public static Texture2D whiteTexture
        {
            get
            {
                if (s_WhiteTexture == null)
                {
                    var t = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    t.name = "UnityWhite";
                    var white = new Color32(255, 255, 255, 255);
                    for (int i = 0; i < t.m_Pixels.Length; i++) t.m_Pixels[i] = white;
                    s_WhiteTexture = t;
                }
                return s_WhiteTexture;
            }
        }

        // A pixel outside the texture lands where the wrap mode sends it.
        public void SetPixel(int x, int y, Color color)
        {
            x = Wrap(x, m_Width);
            y = Wrap(y, m_Height);
            m_Pixels[y * m_Width + x] = Store(color);
        }

        private int Wrap(int i, int size)
        {
            if ((uint)i < (uint)size) return i;
            if (wrapMode == TextureWrapMode.Repeat)
            {
                i %= size;
                return i < 0 ? i + size : i;
            }
            return i < 0 ? 0 : size - 1;
        }

        // Row by row from the bottom, width * height colors.
        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length < m_Pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            if (m_Format == TextureFormat.RGBA32 || m_Format == TextureFormat.ARGB32)
            {
                Array.Copy(colors, m_Pixels, m_Pixels.Length);
                return;
            }
            for (int i = 0; i < m_Pixels.Length; i++) m_Pixels[i] = Store(colors[i]);
        }

        public Color32[] GetPixels32()
        {
            return (Color32[])m_Pixels.Clone();
        }

        // The format keeps only its own channels (RGB24 is opaque, Alpha8 white with alpha).
        private Color32 Store(Color32 c)
        {
            if (m_Format == TextureFormat.RGB24) c.a = 255;
            else if (m_Format == TextureFormat.Alpha8) { c.r = 255; c.g = 255; c.b = 255; }
            return c;
        }

        // The pixels are already where sampling reads them: nothing is uploaded.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Copies a block of the active render target (the screen when none is active) into the
        // texture at destX, destY. Nothing renders, so a render texture reads clear and the screen
        // black.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            Color32 blank = rt != null ? new Color32(0, 0, 0, 0) : new Color32(0, 0, 0, 255);
            int srcW = rt != null ? rt.m_Width : Screen.width;
            int srcH = rt != null ? rt.m_Height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y;
            int w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                int sy = y0 + y, dy = destY + y;
                if (sy < 0 || sy >= srcH || dy < 0 || dy >= m_Height) continue;
                for (int x = 0; x < w; x++)
                {
                    int sx = x0 + x, dx = destX + x;
                    if (sx < 0 || sx >= srcW || dx < 0 || dx >= m_Width) continue;
                    m_Pixels[dy * m_Width + dx] = Store(blank);
                }
            }
        }

        // LoadImage's result: new size and pixels.
        internal void Internal_Replace(int width, int height, Color32[] pixels, TextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = pixels;
            m_Format = format;
        }
    }

    public sealed class RenderTexture : Texture
    {
        private static RenderTexture s_Active;
        private static readonly List<RenderTexture> s_Free = new List<RenderTexture>();

        private RenderTextureFormat m_Format;

        private RenderTexture(int width, int height, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            m_Format = format;
        }

        public static RenderTexture active
        {
            get { return s_Active; }
            set { s_Active = value; }
        }

        // A released texture of the same size and format is handed out again, as Unity pools them.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            for (int i = s_Free.Count - 1; i >= 0; i--)
            {
                RenderTexture rt = s_Free[i];
                if (rt == null) { s_Free.RemoveAt(i); continue; }
                if (rt.m_Width == width && rt.m_Height == height && rt.m_Format == format)
                {
                    s_Free.RemoveAt(i);
                    return rt;
                }
            }
            return new RenderTexture(width, height, format) { name = "TempBuffer " + width + "x" + height };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null || s_Free.Contains(temp)) return;
            s_Free.Add(temp);
        }
    }

    public static class Graphics
    {
        // Nothing is rendered: the target stays blank.
        public static void Blit(Texture source, RenderTexture dest)
        {
        }
    }

    public static class ScreenCapture
    {
        // The screen, which is never rendered here: black and opaque, at the screen's size.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            var black = new Color32(0, 0, 0, 255);
            Color32[] px = t.m_Pixels;
            for (int i = 0; i < px.Length; i++) px[i] = black;
            return t;
        }
    }
}
