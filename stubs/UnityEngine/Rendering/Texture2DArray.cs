// Stand-in for UnityEngine.Texture2DArray: an array of equal textures, its size and format kept; nothing is drawn.
namespace UnityEngine
{
    public sealed class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain, bool linear, bool createUninitialized)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            format = textureFormat;
        }

        // The global mip limit in effect when the array was made (its upload resolution unless it ignores the limit).
        internal readonly int CreatedUnderMipLimit = QualitySettings.globalTextureMipmapLimit;

        public int depth { get; }
        public TextureFormat format { get; }
    }
}
