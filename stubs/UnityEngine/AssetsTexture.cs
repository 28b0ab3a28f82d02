// Stand-in for UnityEngine's Texture, Texture2D and RenderTextureDescriptor and their enums: textures hold
// their size, sampler settings and pixels; nothing is uploaded or drawn.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGBAHalf = 17,
        RGBAFloat = 20,
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public class Texture : Object
    {
        protected Texture() { }

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color[] _pixels;
        private bool _readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            mipmapCount = mipChain ? (int)Math.Floor(Math.Log(Math.Max(1, Math.Max(width, height)), 2)) + 1 : 1;
            // A new texture's pixels start out cleared.
            _pixels = new Color[width * height];
        }

        // A 4x4 texture of opaque white, made once.
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < _white._pixels.Length; i++) _white._pixels[i] = Color.white;
                }
                return _white;
            }
        }

        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public override bool isReadable => _readable;

        private void CheckReadable()
        {
            if (!_readable)
                throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = x < 0 ? 0 : x >= width ? width - 1 : x;
                y = y < 0 ? 0 : y >= height ? height - 1 : y;
            }
            return y * width + x;
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            return _pixels[Index(x, y)];
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])_pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, _pixels.Length);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[i];
        }

        // Nothing is uploaded; making the texture no longer readable drops the scripts' access to its pixels.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (makeNoLongerReadable) _readable = false;
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this()
        {
            this.width = width;
            this.height = height;
            msaaSamples = 1;
        }

        public int width { get; set; }
        public int height { get; set; }
        public int msaaSamples { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat { get; set; }
        public bool bindMS { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
    }
}
