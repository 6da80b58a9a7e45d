// Stand-in for the game's combat targets (Assets.Scripts.Flight.Combat): a named target on a body, and the scene's
// registry of what weapons can lock on to.
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Scripts.Flight.Combat
{
    public abstract class Target
    {
        protected Target(string name) { Name = name; }
        public string Name { get; }
    }

    public class BodyTarget : Target
    {
        public BodyTarget(string name, Rigidbody body, ushort priority) : base(name)
        {
            Body = body;
            Priority = priority;
        }

        public Rigidbody Body { get; }
        public ushort Priority { get; }
    }

    public class TargetRegistry
    {
        private readonly List<Target> _targets = new List<Target>();

        public IReadOnlyList<Target> Targets => _targets;

        public void RegisterTarget(Target target) { if (target != null && !_targets.Contains(target)) _targets.Add(target); }

        public void UnregisterTarget(Target target) { _targets.Remove(target); }
    }
}
