// Stand-in for UnityEngine's textures (Texture, Texture2D, RenderTexture), Sprite, ImageConversion and Graphics.Blit, written from the mod's calls.
// Pixels live in plain Color arrays (row 0 at the bottom); LoadImage decodes 8-bit PNG; Blit and ReadPixels copy pixels; nothing reaches a GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        internal int w, h;

        public int width => w;
        public int height => h;
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public TextureWrapMode wrapModeU;
        public TextureWrapMode wrapModeV;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;
        public virtual bool isReadable => true;
        public int mipmapCount = 1;

        internal void Resize(int width, int height)
        {
            w = Math.Max(0, width); h = Math.Max(0, height);
            pixels = new Color[w * h];
        }

        internal Color Sample(float u, float v)
        {
            if (w == 0 || h == 0) return default;
            float x = Wrap(u, wrapModeU) * w - 0.5f, y = Wrap(v, wrapModeV) * h - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color a = Pixel(x0, y0), b = Pixel(x0 + 1, y0), c = Pixel(x0, y0 + 1), d = Pixel(x0 + 1, y0 + 1);
            return Color.Lerp(Color.Lerp(a, b, fx), Color.Lerp(c, d, fx), fy);
        }

        private Color Pixel(int x, int y)
        {
            x = wrapModeU == TextureWrapMode.Repeat ? ((x % w) + w) % w : Math.Min(Math.Max(x, 0), w - 1);
            y = wrapModeV == TextureWrapMode.Repeat ? ((y % h) + h) % h : Math.Min(Math.Max(y, 0), h - 1);
            return pixels[y * w + x];
        }

        private static float Wrap(float t, TextureWrapMode mode) =>
            mode == TextureWrapMode.Repeat ? t - (float)Math.Floor(t) : Math.Min(Math.Max(t, 0f), 1f);
    }

    public class Texture2D : Texture
    {
        private bool _readable = true;

        public TextureFormat format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) : 1;
            Resize(width, height);
        }
        /// <summary>
        /// linear is ignored here, while Unity uses it to choose the texture's colour space.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            format = textureFormat;
            mipmapCount = Math.Max(1, mipCount);
            Resize(width, height);
        }

        public override bool isReadable => _readable;

        public Color GetPixelBilinear(float u, float v) => Sample(u, v);
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));

        public Color32[] GetPixels32()
        {
            var r = new Color32[pixels.Length];
            for (int i = 0; i < r.Length; i++) r[i] = pixels[i];
            return r;
        }

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < colors.Length && i < pixels.Length; i++) pixels[i] = colors[i];
        }

        /// <summary>
        /// Does nothing here because pixels are stored directly; Unity uploads the changed pixels
        /// to the GPU.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Does nothing here, so format and pixels are unchanged; Unity compresses the texture to a
        /// GPU format.
        /// </summary>
        public void Compress(bool highQuality) { }
        /// <summary>
        /// updateMipmaps is ignored. Marking the texture unreadable only changes isReadable here,
        /// and GetPixels still returns the pixels; in Unity the pixel copy is freed and reads then
        /// fail.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) _readable = false; }

        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            var from = RenderTexture.active;
            // With no active RenderTexture this returns and copies nothing; Unity reads from the
            // screen instead. recalculateMipMaps is ignored.
            if (from == null) return;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.w || fy >= from.h || tx >= w || ty >= h) continue;
                    pixels[ty * w + tx] = from.pixels[fy * from.w + fx];
                }
        }

        internal void LoadDecoded(int width, int height, Color32[] decoded)
        {
            Resize(width, height);
            SetPixels32(decoded);
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public static RenderTexture active;

        internal RenderTexture(int width, int height, int depth) { Resize(width, height); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) =>
            GetTemporary(width, height, depthBuffer, format, RenderTextureReadWrite.Default);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            // A pooled texture is reused when its width and height match; depth, format and
            // readWrite play no part here, unlike Unity, which also matches on them.
            for (int i = 0; i < Pool.Count; i++)
                if (Pool[i] != null && Pool[i].w == width && Pool[i].h == height) { var rt = Pool[i]; Pool.RemoveAt(i); return rt; }
            return new RenderTexture(width, height, depthBuffer);
        }

        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null && !Pool.Contains(temp)) Pool.Add(temp); }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            // Only the texture and rect are kept. pivot, pixelsPerUnit, extrude, meshType and
            // border are dropped, whereas Unity's Sprite stores pivot, pixelsPerUnit and border.
            return new Sprite { texture = texture, textureRect = rect };
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest returns without drawing anything here, while Unity draws to the screen.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.pixels[y * dest.w + x] = source.Sample(offset.x + scale.x * (x + 0.5f) / dest.w, offset.y + scale.y * (y + 0.5f) / dest.h);
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex == null || data == null) return false;
            try
            {
                // Only 8-bit, non-interlaced PNG (greyscale, RGB, palette, grey-alpha, RGBA)
                // decodes here. JPEG, 16-bit and interlaced PNG return false, though Unity loads
                // JPEG as well as these PNGs.
                if (!Png.Decode(data, out int width, out int height, out Color32[] px)) return false;
                tex.LoadDecoded(width, height, px);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    internal static class Png
    {
        public static bool Decode(byte[] data, out int width, out int height, out Color32[] result)
        {
            width = height = 0; result = null;
            if (data.Length < 33 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int pos = 8, depth = 0, type = 0, interlace = 0;
            byte[] palette = null, alpha = null;
            var idat = new MemoryStream();
            while (pos + 8 <= data.Length)
            {
                int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int at = pos + 8;
                if (kind == "IHDR")
                {
                    width = (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
                    height = (data[at + 4] << 24) | (data[at + 5] << 16) | (data[at + 6] << 8) | data[at + 7];
                    depth = data[at + 8]; type = data[at + 9]; interlace = data[at + 12];
                }
                else if (kind == "PLTE") { palette = new byte[len]; Array.Copy(data, at, palette, 0, len); }
                else if (kind == "tRNS") { alpha = new byte[len]; Array.Copy(data, at, alpha, 0, len); }
                else if (kind == "IDAT") idat.Write(data, at, len);
                else if (kind == "IEND") break;
                pos = at + len + 4;
            }
            if (width <= 0 || height <= 0 || depth != 8 || interlace != 0) return false;
            int channels = type == 0 ? 1 : type == 2 ? 3 : type == 3 ? 1 : type == 4 ? 2 : type == 6 ? 4 : 0;
            if (channels == 0) return false;
            int stride = width * channels;
            var raw = new byte[(stride + 1) * height];
            idat.Position = 2;
            using (var inflate = new DeflateStream(idat, CompressionMode.Decompress))
            {
                int read = 0, n;
                while (read < raw.Length && (n = inflate.Read(raw, read, raw.Length - read)) > 0) read += n;
            }
            var prev = new byte[stride];
            var line = new byte[stride];
            result = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, line, 0, stride);
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                    int add = filter == 1 ? a : filter == 2 ? b : filter == 3 ? (a + b) / 2 : filter == 4 ? Paeth(a, b, c) : 0;
                    line[i] = (byte)(line[i] + add);
                }
                int row = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int o = x * channels;
                    switch (type)
                    {
                        case 0: result[row + x] = new Color32(line[o], line[o], line[o], 255); break;
                        case 2: result[row + x] = new Color32(line[o], line[o + 1], line[o + 2], 255); break;
                        case 3:
                            int p = line[o] * 3;
                            byte pa = alpha != null && line[o] < alpha.Length ? alpha[line[o]] : (byte)255;
                            result[row + x] = palette != null && p + 2 < palette.Length ? new Color32(palette[p], palette[p + 1], palette[p + 2], pa) : new Color32(0, 0, 0, 0);
                            break;
                        case 4: result[row + x] = new Color32(line[o], line[o], line[o], line[o + 1]); break;
                        default: result[row + x] = new Color32(line[o], line[o + 1], line[o + 2], line[o + 3]); break;
                    }
                }
                var t = prev; prev = line; line = t;
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
