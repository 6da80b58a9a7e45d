// Stand-in for UnityEngine.Rendering.RenderPipelineAsset: the asset that renders the engine's cameras each frame.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
        internal abstract void Render(ScriptableRenderContext context, List<Camera> cameras);
    }
}
