// Stand-in for UnityEngine.Rendering.CullMode (which faces a shader leaves out), written from the parts' calls.
namespace UnityEngine.Rendering
{
    public enum CullMode { Off, Front, Back }
}
