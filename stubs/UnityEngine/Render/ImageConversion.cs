// Stand-in for Unity's runtime (headless): ImageConversion, PNG/JPG encoding and decoding of a
// Texture2D through StbImageWriteSharp and StbImageSharp. Files hold their top row first; textures
// keep the bottom row first, so rows are flipped both ways.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using ReadComponents = StbImageSharp.ColorComponents;
using WriteComponents = StbImageWriteSharp.ColorComponents;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if ((object)tex == null) throw new ArgumentNullException(nameof(tex));
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(TopDownRGBA(tex), tex.width, tex.height, WriteComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality)
        {
            if ((object)tex == null) throw new ArgumentNullException(nameof(tex));
            quality = Math.Max(1, Math.Min(100, quality));
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WriteJpg(TopDownRGBA(tex), tex.width, tex.height, WriteComponents.RedGreenBlueAlpha, stream, quality);
                return stream.ToArray();
            }
        }

        // Replaces the texture's size and pixels with the image's; false (texture unchanged) when the
        // data is not an image.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if ((object)tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length == 0) return false;
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ReadComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null) return false;
            int w = image.Width, h = image.Height;
            byte[] src = image.Data;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int from = (h - 1 - y) * w * 4;
                int to = y * w;
                for (int x = 0; x < w; x++, from += 4)
                {
                    pixels[to + x] = new Color32(src[from], src[from + 1], src[from + 2], src[from + 3]);
                }
            }
            // Images with alpha load as RGBA32, others as RGB24 (opaque), as Unity picks the format.
            bool alpha = image.SourceComp == ReadComponents.RedGreenBlueAlpha || image.SourceComp == ReadComponents.GreyAlpha;
            tex.Internal_Replace(w, h, pixels, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24);
            return true;
        }

        private static byte[] TopDownRGBA(Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            Color32[] px = tex.m_Pixels;
            var data = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
            {
                int from = (h - 1 - y) * w;
                int to = y * w * 4;
                for (int x = 0; x < w; x++, to += 4)
                {
                    Color32 c = px[from + x];
                    data[to] = c.r;
                    data[to + 1] = c.g;
                    data[to + 2] = c.b;
                    data[to + 3] = c.a;
                }
            }
            return data;
        }
    }
}
