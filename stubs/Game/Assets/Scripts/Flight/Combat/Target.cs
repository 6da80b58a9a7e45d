// Stand-in for the game's combat targets (Target, GroundTarget, TargetRegistry, AggressionLevel): what weapons can
// lock on to, registered with the flight scene; a ground target follows its transform and can be marked dead.
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Flight.Combat
{
    public class Target
    {
        protected Transform Anchor;

        public virtual Vector3 Position => Anchor != null ? Anchor.position : Vector3.zero;
        public bool IsDead { get; private set; }

        public void MarkAsDead() { IsDead = true; }
    }

    public class GroundTarget : Target
    {
        public GroundTarget(string name, Transform transform, float detectionRange, int teamId)
        {
            Name = name;
            Anchor = transform;
            DetectionRange = detectionRange;
            TeamId = teamId;
        }

        public string Name { get; }
        public float DetectionRange { get; }
        public int TeamId { get; }
    }

    public class TargetRegistry
    {
        readonly List<Target> _targets = new List<Target>();

        public IReadOnlyList<Target> Targets => _targets;

        public void RegisterTarget(Target target) { if (!_targets.Contains(target)) _targets.Add(target); }
        public void UnregisterTarget(Target target) { _targets.Remove(target); }
    }
}

namespace Assets.Scripts.Flight.Combat.Teams
{
    public enum AggressionLevel { Passive, Defensive, Aggressive }
}
