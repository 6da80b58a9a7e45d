// Stand-in for UnityEngine.Material (continued): a pass is found by name in the material's shader.

namespace UnityEngine
{
    public partial class Material
    {
        public int FindPass(string passName) => shader != null ? shader.PassIndex(passName) : -1;
    }
}
