// Stand-in for the game's PartGroupScript: a craft's parts drawn as one combined mesh once the craft has loaded.
using UnityEngine;

namespace Assets.Scripts.Craft
{
    public class PartGroupScript : MonoBehaviour
    {
        private MeshRenderer _meshRenderer;

        private void Start() { SwitchToCombinedMesh(); }

        // The game draws a combined craft mesh with camera motion only.
        public MeshRenderer SwitchToCombinedMesh()
        {
            if (_meshRenderer == null)
            {
                var go = new GameObject("CombinedMesh");
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + " (combined)" };
                _meshRenderer = go.AddComponent<MeshRenderer>();
            }
            _meshRenderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            return _meshRenderer;
        }
    }
}
