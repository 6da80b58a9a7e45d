// Stand-in for URP's ScriptableRenderPass: a unit of a camera's rendering; nothing is drawn.
namespace UnityEngine.Rendering.Universal
{
    public abstract class ScriptableRenderPass { }
}
