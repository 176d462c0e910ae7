// Stand-in for Unity's textures (UnityEngine): Texture2D keeps its pixels, ImageConversion encodes
// and decodes JPEG and PNG through StbImageWriteSharp and StbImageSharp, and WebCamTexture shows
// the picture of the camera that the host plugs in. Rows are kept bottom-up, as in Unity.
using System;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    /// <summary>
    /// Pixels get into a Texture2D only through SetPixel, SetPixels32 or LoadImage, and
    /// WebCamTexture.PlugIn must be called before Play, or the camera never starts.
    /// </summary>
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored and pixels are always kept as Color32,
        /// unlike Unity, where they choose the pixel format and whether mipmaps are made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        void Resize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; }

        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = new Color32(
            ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));

        static byte ToByte(float v) => (byte)MathF.Round(Mathf.Clamp01(v) * 255f);

        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, _pixels.Length);
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        /// <summary>
        /// Does nothing in this stub, while Unity's Apply uploads the pixels to the GPU, and the
        /// second overload can also drop the readable copy.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>RGBA bytes with the top row first, as image files store them.</summary>
        internal byte[] ToTopDownRgba()
        {
            var bytes = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var p = _pixels[(height - 1 - y) * width + x];
                    int i = (y * width + x) * 4;
                    bytes[i] = p.r; bytes[i + 1] = p.g; bytes[i + 2] = p.b; bytes[i + 3] = p.a;
                }
            return bytes;
        }

        internal void FromTopDownRgba(byte[] bytes, int w, int h)
        {
            Resize(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = (y * w + x) * 4;
                    _pixels[(h - 1 - y) * w + x] = new Color32(bytes[i], bytes[i + 1], bytes[i + 2], bytes[i + 3]);
                }
        }

        /// <summary>Reads a PNG or JPEG file into a new texture.</summary>
        public static Texture2D FromFile(string path)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            ImageConversion.LoadImage(texture, File.ReadAllBytes(path), false);
            return texture;
        }

        public void SavePng(string path)
        {
            using var stream = File.Create(path);
            new ImageWriter().WritePng(ToTopDownRgba(), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToJPG(Texture2D tex, int quality)
        {
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(tex.ToTopDownRgba(), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }

        /// <summary>Decodes PNG or JPEG data and resizes the texture to the image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored, so the pixels stay readable; in Unity, true frees the
            // CPU copy after loading.
            try
            {
                var image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.FromTopDownRgba(image.Data, image.Width, image.Height);
                return true;
            }
            catch { return false; }
        }
    }

    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    /// <summary>Lists no device until the host plugs in a camera that shows one picture.</summary>
    public class WebCamTexture : Texture
    {
        static Texture2D _picture;
        static string _deviceName = "";

        public static WebCamDevice[] devices => _picture == null
            ? Array.Empty<WebCamDevice>()
            : new[] { new WebCamDevice { name = _deviceName } };

        public static void PlugIn(string pngPath)
        {
            _picture = Texture2D.FromFile(pngPath);
            _deviceName = "Camera (" + Path.GetFileName(pngPath) + ")";
        }

        public string deviceName { get; set; } = "";
        public int requestedWidth { get; set; }
        public int requestedHeight { get; set; }
        public float requestedFPS { get; set; }
        public bool isPlaying { get; private set; }
        public override int width => isPlaying ? _picture.width : 16;
        public override int height => isPlaying ? _picture.height : 16;

        public void Play() => isPlaying = _picture != null;
        public void Stop() => isPlaying = false;

        /// <summary>Takes the engine's array, as the game's WebCamTexture does.</summary>
        public void GetPixels32(Il2CppStructArray<Color32> colors)
        {
            if (!isPlaying) return;
            var pixels = _picture.GetPixels32();
            for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) colors[i] = pixels[i];
        }
    }
}
