// Stand-in for UnityEngine.Texture and Texture2D: the pixels are kept in memory (mip 0) for callers to write and read
// back; nothing is drawn.
using Unity.Collections;

namespace UnityEngine
{
    /// <summary>
    /// Textures keep only mip 0 as bytes in their own format, and a NativeArray is a view over
    /// those same bytes.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => true;
    }

    public partial class Texture2D : Texture
    {
        byte[] _data;
        readonly bool _mips;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _mips = mipChain;
            _data = new byte[width * height * BytesPerPixel(textureFormat)];
        }

        public TextureFormat format { get; }
        public override int mipmapCount => _mips ? 1 + (int)Mathf.Log(Mathf.Max(width, height), 2f) : 1;

        static int BytesPerPixel(TextureFormat f) => f == TextureFormat.RGB24 ? 3 : f == TextureFormat.Alpha8 || f == TextureFormat.R8 ? 1 : 4;

        static Texture2D _white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                for (int i = 0; i < _white._data.Length; i++) _white._data[i] = 255;
                return _white;
            }
        }

        /// <summary>
        /// mipLevel is ignored; this always views mip 0, even when mipmapCount reports more levels.
        /// </summary>
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct => new NativeArray<T>(_data);
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>(_data);
        /// <summary>
        /// The length is not checked, unlike Unity, which throws when too little data is given.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { _data = (byte[])data.Clone(); }

        public void SetPixels32(Color32[] colors)
        {
            // Extra colours are dropped and too few leave the rest unchanged, unlike Unity, which
            // rejects an array of the wrong size.
            for (int i = 0; i < colors.Length && i < width * height; i++) Write(i, colors[i]);
        }

        public Color[] GetPixels()
        {
            var result = new Color[width * height];
            int bpp = BytesPerPixel(format);
            for (int i = 0; i < result.Length; i++)
            {
                int p = i * bpp;
                switch (format)
                {
                    case TextureFormat.Alpha8: result[i] = new Color(1f, 1f, 1f, _data[p] / 255f); break;
                    case TextureFormat.R8: result[i] = new Color(_data[p] / 255f, 0f, 0f, 1f); break;
                    case TextureFormat.RGB24: result[i] = new Color32(_data[p], _data[p + 1], _data[p + 2], 255); break;
                    case TextureFormat.ARGB32: result[i] = new Color32(_data[p + 1], _data[p + 2], _data[p + 3], _data[p]); break;
                    default: result[i] = new Color32(_data[p], _data[p + 1], _data[p + 2], _data[p + 3]); break;
                }
            }
            return result;
        }

        void Write(int i, Color32 c)
        {
            int p = i * BytesPerPixel(format);
            switch (format)
            {
                case TextureFormat.Alpha8: _data[p] = c.a; break;
                case TextureFormat.R8: _data[p] = c.r; break;
                case TextureFormat.RGB24: _data[p] = c.r; _data[p + 1] = c.g; _data[p + 2] = c.b; break;
                case TextureFormat.ARGB32: _data[p] = c.a; _data[p + 1] = c.r; _data[p + 2] = c.g; _data[p + 3] = c.b; break;
                default: _data[p] = c.r; _data[p + 1] = c.g; _data[p + 2] = c.b; _data[p + 3] = c.a; break;
            }
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// Does nothing: the pixels can already be read back, and makeNoLongerReadable is ignored,
        /// so isReadable stays true, unlike Unity.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal override Object CloneObject()
        {
            var copy = (Texture2D)base.CloneObject();
            copy._data = (byte[])_data.Clone();
            return copy;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    // Stand-in for Unity.Collections.NativeArray<T>: a typed view over a byte buffer (a texture's pixels, or its own).
    public partial struct NativeArray<T> : System.IDisposable where T : struct
    {
        readonly byte[] _bytes;

        internal NativeArray(byte[] bytes) { _bytes = bytes; }
        /// <summary>
        /// The allocator is ignored and Dispose frees nothing.
        /// </summary>
        public NativeArray(int length, Allocator allocator)
        {
            _bytes = new byte[length * System.Runtime.InteropServices.Marshal.SizeOf<T>()];
        }

        System.Span<T> Items => System.Runtime.InteropServices.MemoryMarshal.Cast<byte, T>(new System.Span<byte>(_bytes));

        public int Length => Items.Length;
        public bool IsCreated => _bytes != null;
        public T this[int index] { get { return Items[index]; } set { Items[index] = value; } }
        public T[] ToArray() => Items.ToArray();
        public void Dispose() { }

        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
            => src.Items.Slice(srcIndex, length).CopyTo(new System.Span<T>(dst, dstIndex, length));
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => new System.Span<T>(src, srcIndex, length).CopyTo(dst.Items.Slice(dstIndex, length));
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => src.Items.Slice(srcIndex, length).CopyTo(dst.Items.Slice(dstIndex, length));
    }
}
