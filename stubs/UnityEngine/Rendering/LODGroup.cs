// Stand-in for UnityEngine.LODGroup and LOD: the levels of detail and their reference size, kept for callers; nothing
// is drawn, so no level is ever culled.
namespace UnityEngine
{
    public sealed class LODGroup : Component
    {
        LOD[] _lods = new LOD[0];

        public Vector3 localReferencePoint { get; set; }
        public float size { get; set; } = 1f;

        public void SetLODs(LOD[] lods) { _lods = (LOD[])lods.Clone(); }
        public LOD[] GetLODs() => (LOD[])_lods.Clone();
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }
}
