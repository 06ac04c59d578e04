// Stand-in for Unity's Texture, Texture2D and RenderTexture (not the real engine): a Texture2D keeps real pixels
// (SetPixel(s), GetPixelBilinear); nothing is ever drawn.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => false;
    }

    public class Texture2D : Texture
    {
        private Color[] m_Pixels;
        private bool m_Readable = true;
        private static Texture2D s_White;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4) { name = "UnityWhite" };
                    for (int i = 0; i < s_White.m_Pixels.Length; i++) s_White.m_Pixels[i] = Color.white;
                }
                return s_White;
            }
        }

        public override bool isReadable => m_Readable;

        /// <summary>
        /// Writes even after Apply has dropped readability, whereas Unity throws on a texture that
        /// is not readable.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => m_Pixels[Index(x, y)] = color;

        /// <summary>
        /// A short array fills only its own length and keeps the rest, whereas Unity rejects fewer
        /// than width × height entries.
        /// </summary>
        public void SetPixels(Color[] colors) => Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));

        public void SetPixels32(Color32[] colors)
        {
            for (int i = 0; i < Math.Min(colors.Length, m_Pixels.Length); i++) m_Pixels[i] = colors[i];
        }

        /// <summary>Bilinear sample at (u, v) in 0..1, pixel centres at (i + 0.5) / size, wrapped or clamped by wrapMode.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(m_Pixels[Index(x0, y0)], m_Pixels[Index(x0 + 1, y0)], fx);
            Color top = Color.Lerp(m_Pixels[Index(x0, y0 + 1)], m_Pixels[Index(x0 + 1, y0 + 1)], fx);
            return Color.Lerp(bottom, top, fy);
        }

        /// <summary>Uploads to the GPU in Unity: nothing to do here, beyond dropping readability when asked.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) m_Readable = false;
        }

        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy.m_Pixels = (Color[])m_Pixels.Clone();
            return copy;
        }

        private int Index(int x, int y) => Wrap(y, height) * width + Wrap(x, width);

        /// <summary>
        /// Mirror and MirrorOnce take the repeat branch here, while Unity reflects the texture at
        /// its edges for them.
        /// </summary>
        private int Wrap(int i, int size) => wrapMode == TextureWrapMode.Clamp
            ? Math.Max(0, Math.Min(size - 1, i))
            : ((i % size) + size) % size;
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// Always reports success and allocates nothing.
        /// </summary>
        public bool Create() => true;

        public void Release() { }
    }
}
