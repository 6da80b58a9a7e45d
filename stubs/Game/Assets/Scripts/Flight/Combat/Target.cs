// Stand-in for the game's combat targets (Target, GroundTarget, BodyTarget, TargetRegistry, AggressionLevel): what
// weapons can lock on to, registered with the flight scene; a target follows its transform or body and can be marked dead.
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Flight.Combat
{
    public abstract class Target
    {
        protected Transform Anchor;

        protected Target(string name) { Name = name; }

        public string Name { get; }
        public virtual Vector3 Position => Anchor != null ? Anchor.position : Vector3.zero;
        public bool IsDead { get; private set; }

        public void MarkAsDead() { IsDead = true; }
    }

    public class GroundTarget : Target
    {
        public GroundTarget(string name, Transform transform, float detectionRange, int teamId) : base(name)
        {
            Anchor = transform;
            DetectionRange = detectionRange;
            TeamId = teamId;
        }

        public float DetectionRange { get; }
        public int TeamId { get; }
    }

    public class BodyTarget : Target
    {
        public BodyTarget(string name, Rigidbody body, ushort priority) : base(name)
        {
            Body = body;
            Anchor = body != null ? body.transform : null;
            Priority = priority;
        }

        public Rigidbody Body { get; }
        public ushort Priority { get; }
    }

    public class TargetRegistry
    {
        readonly List<Target> _targets = new List<Target>();

        public IReadOnlyList<Target> Targets => _targets;

        public void RegisterTarget(Target target) { if (target != null && !_targets.Contains(target)) _targets.Add(target); }
        public void UnregisterTarget(Target target) { _targets.Remove(target); }
    }
}

namespace Assets.Scripts.Flight.Combat.Teams
{
    public enum AggressionLevel { Passive, Defensive, Aggressive }
}
