// Stand-in for UnityEngine.SkinnedMeshRenderer: a renderer; nothing is drawn.
namespace UnityEngine
{
    public class SkinnedMeshRenderer : Renderer { }
}
