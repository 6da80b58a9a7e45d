// Stand-in for UnityEngine.Rendering.ScriptableRenderContext: the handle a render pass gets; nothing is drawn.
namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }
}
