// Stand-in for UnityEngine.Texture's mipmap-limit switch (010 Performance): a texture that ignores the global limit.
namespace UnityEngine
{
    public partial class Texture
    {
        public bool ignoreMipmapLimit { get; set; }
    }
}
