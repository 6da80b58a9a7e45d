// Stand-in for the game's anti-aircraft missile (AntiAircraftMissileScript) and its lock (TrackedTarget,
// ExclusiveLock): once fired it flies at its top speed toward the tracked target, turning at most its turn rate, and
// is destroyed when it gets there or falls behind.
using Assets.Scripts.Flight.Combat;
using Assets.Scripts.Flight.Combat.Teams;
using Assets.Scripts.Flight.WorldObjects.Combat.Targets;
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Combat
{
    public class AntiAircraftMissileScript : MonoBehaviour
    {
        public float MaxSpeed { get; set; } = 600f;
        public float MaxTurningPerSecondDeg { get; set; } = 30f;
        public float LeadAccuracy { get; set; } = 1f;
        public float AltitudeGainTime { get; set; }
        public bool DieWhenFallingBehind { get; set; }

        public TrackedTarget Tracked { get; private set; }
        public Transform EffectsParent { get; private set; }

        public void Fire(TrackedTarget target, Transform effectsParent)
        {
            Tracked = target;
            EffectsParent = effectsParent;
        }

        private void Update()
        {
            if (Tracked?.Target == null) return;
            Vector3 to = Tracked.Target.Position - transform.position;
            float step = MaxSpeed * Time.deltaTime;
            if (to.magnitude <= step || DieWhenFallingBehind && Vector3.Dot(to, transform.forward) < 0f)
            {
                Destroy(gameObject);
                return;
            }
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), MaxTurningPerSecondDeg * Time.deltaTime);
            transform.position += transform.forward * step;
        }
    }
}

namespace Assets.Scripts.Flight.WorldObjects.Combat.Targets
{
    public class ExclusiveLock { }

    public class TrackedTarget
    {
        public TrackedTarget(Target target, AggressionLevel aggression, ExclusiveLock exclusiveLock)
        {
            Target = target;
            Aggression = aggression;
            Lock = exclusiveLock;
        }

        public Target Target { get; }
        public AggressionLevel Aggression { get; }
        public ExclusiveLock Lock { get; }
    }
}
