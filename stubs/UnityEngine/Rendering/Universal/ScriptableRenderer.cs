// Stand-in for URP's ScriptableRenderer: the passes queued for one camera this frame.
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public class ScriptableRenderer
    {
        internal readonly List<ScriptableRenderPass> Passes = new List<ScriptableRenderPass>();

        internal ScriptableRenderer(Camera camera) { this.camera = camera; }

        internal Camera camera { get; }
        public void EnqueuePass(ScriptableRenderPass pass) { Passes.Add(pass); }
    }
}
