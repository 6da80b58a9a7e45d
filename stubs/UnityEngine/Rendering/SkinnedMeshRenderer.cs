// Stand-in for UnityEngine.SkinnedMeshRenderer, written from the parts' calls: a renderer of its own kind, told apart
// from particles and lines when a part measures what is drawn.
namespace UnityEngine
{
    public sealed partial class SkinnedMeshRenderer : Renderer { }
}
