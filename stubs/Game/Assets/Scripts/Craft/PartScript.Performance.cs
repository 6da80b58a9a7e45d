// Stand-in for a part's per-frame water check (010 Performance): how much of its collider is below the sea, which
// feeds its drag.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Assets.Scripts.Craft.Parts
{
    public interface IPartDragPhysics
    {
        void Update(float underwaterPercent);
    }

    // A part's drag in water: the underwater share it was last given.
    internal sealed class PartDragPhysics : IPartDragPhysics
    {
        internal float UnderwaterPercent;
        public void Update(float underwaterPercent) { UnderwaterPercent = underwaterPercent; }
    }

    public partial class PartScript
    {
        private Collider _partCollider;
        private bool _underWater;
        private IPartDragPhysics _dragPhysics;

        // How many times the part has checked the water.
        internal int WaterChecks;

        public float EstimateOfUnderwaterPercent { get; private set; }

        private void Awake()
        {
            _partCollider = GetComponent<Collider>() ?? GetComponentInParent<Collider>();
            _dragPhysics = new PartDragPhysics();
        }

        private void LateUpdate() { OnLateUpdate(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLateUpdate()
        {
            if (_partCollider == null) return;
            WaterChecks++;
            Bounds bounds = _partCollider.bounds;
            float sea = GameWorld.Instance != null ? GameWorld.Instance.FloatingOriginSeaLevel : 0f;
            EstimateOfUnderwaterPercent = bounds.size.y > 0f ? Mathf.Clamp01((sea - bounds.min.y) / bounds.size.y) : (bounds.min.y < sea ? 1f : 0f);
            _underWater = EstimateOfUnderwaterPercent > 0f;
            _dragPhysics?.Update(EstimateOfUnderwaterPercent);
        }
    }
}
