// Stand-in for UnityEngine.Shader: nothing is drawn, so every shader found is supported.
namespace UnityEngine
{
    public sealed partial class Shader
    {
        public bool isSupported => !Destroyed;
    }
}
