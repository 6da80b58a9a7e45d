using System.Collections.Generic;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts;
using UnityEngine;

namespace Birds
{
    /// <summary>
    /// Bird strikes on your own craft. A bird that really meets one of the craft's colliders (swept over
    /// the step, so a fast craft can't pass through it) is gone in a puff of feathers; with Damage, the
    /// part it hit takes damage from the strike's energy. At 100% a gull (1 kg) met at 150 m/s takes half
    /// a standard part's health; engines and inlets take 1.8x.
    /// </summary>
    internal sealed class Strikes
    {
        private const float StandardPartHealth = 100f;
        /// <summary>Twice a 1 kg gull's energy at 150 m/s, in joules: that strike does half a part.</summary>
        private const float FullPartEnergy = 2f * 0.5f * 1f * 150f * 150f;
        private const float EngineFactor = 1.8f;

        private readonly List<Collider> _colliders = new List<Collider>();
        private GameObject _puff;
        private ParticleSystem _feathers;

        public int Count { get; private set; }
        public string Last { get; private set; }

        /// <summary>
        /// True when the bird struck the craft (the caller removes it). Bird and threat are absolute; the
        /// craft's colliders are in scene space, offset apart.
        /// </summary>
        public bool Check(Bird bird, Species species, in Threat hunter, AircraftScript craft, StrikeMode mode,
                          float damageScale, float dt, Vector3 offset)
        {
            if (mode == StrikeMode.Off || craft == null)
            {
                return false;
            }
            Vector3 pos = bird.Pos - offset;
            Vector3 closing = hunter.Velocity - bird.Vel;
            float speed = closing.magnitude;
            // Seen from the craft, the bird came from pos + closing * dt this step.
            float sweep = speed * dt;
            float reach = bird.Span * 0.5f;
            // The nearest collider the bird's path meets, else the nearest one it sits in (bounds, widened by half its span).
            Collider struck = null, inside = null;
            Vector3 point = pos;
            float nearest = float.MaxValue, nearestInside = float.MaxValue;
            craft.GetComponentsInChildren(false, _colliders);
            foreach (Collider c in _colliders)
            {
                if (!c.enabled || c.isTrigger)
                {
                    continue;
                }
                if (sweep > 0.01f && c.Raycast(new Ray(pos + closing * dt, -closing), out RaycastHit hit, sweep + reach) &&
                    hit.distance < nearest)
                {
                    struck = c;
                    point = hit.point;
                    nearest = hit.distance;
                }
                Bounds b = c.bounds;
                b.Expand(reach * 2f);
                if (b.Contains(pos) && (b.center - pos).sqrMagnitude < nearestInside)
                {
                    inside = c;
                    nearestInside = (b.center - pos).sqrMagnitude;
                }
            }
            if (struck == null)
            {
                struck = inside;
            }
            if (struck == null)
            {
                return false;
            }

            // A collider outside any part (the craft's own) counts for the part nearest the strike.
            PartScript part = struck.GetComponentInParent<PartScript>();
            if (part == null)
            {
                part = Nearest(craft, point);
            }
            Count++;
            Feathers(point, species);
            float damage = 0f;
            if (mode == StrikeMode.Damage && part != null)
            {
                float energy = 0.5f * species.Mass * speed * speed;
                bool engine = GameBirdModel.Mentions(part.name, "engine", "inlet", "intake");
                damage = StandardPartHealth * energy / FullPartEnergy * damageScale * (engine ? EngineFactor : 1f);
                part.TakeDamage(damage);
            }
            Last = $"{species.Name.TrimEnd('s').ToLowerInvariant()} on {(part != null ? part.name : craft.name)} at {speed:F0} m/s" +
                   (damage > 0f ? $", {damage:F0} damage" : "");
            return true;
        }

        private static PartScript Nearest(AircraftScript craft, Vector3 point)
        {
            PartScript best = null;
            float bestSqr = float.MaxValue;
            foreach (PartScript p in craft.GetComponentsInChildren<PartScript>())
            {
                float d = (p.transform.position - point).sqrMagnitude;
                if (d < bestSqr)
                {
                    best = p;
                    bestSqr = d;
                }
            }
            return best;
        }

        // One burst of feathers in the species' colour, more for a bigger bird.
        private void Feathers(Vector3 at, Species species)
        {
            if (_feathers == null)
            {
                _puff = new GameObject("Birds (feathers)");
                Object.DontDestroyOnLoad(_puff);
                _feathers = _puff.AddComponent<ParticleSystem>();
                var main = _feathers.main;
                main.loop = false;
                main.playOnAwake = false;
                main.startLifetime = new MinMaxCurve(1.5f, 3f);
                main.startSpeed = new MinMaxCurve(2f, 6f);
                main.startSize = 0.15f;
                main.maxParticles = 200;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var emission = _feathers.emission;
                emission.enabled = false;       // bursts only
            }
            _puff.transform.position = at;
            var m = _feathers.main;
            m.startColor = species.Tint;
            _feathers.Emit(Mathf.Clamp(Mathf.RoundToInt(species.Mass * 40f), 8, 40));
        }

        /// <summary>The feathers are in scene space; a shifted origin ends the puff rather than moving it.</summary>
        public void OnOriginShift()
        {
            if (_feathers != null)
            {
                _feathers.Clear();
            }
        }

        public void Dispose()
        {
            if (_puff != null)
            {
                Object.Destroy(_puff);
            }
            _puff = null;
            _feathers = null;
        }
    }
}
