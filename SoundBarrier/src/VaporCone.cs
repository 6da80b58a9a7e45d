using Assets.Scripts.Craft;
using UnityEngine;

namespace SoundBarrier
{
    /// <summary>
    /// The vapor cone of one craft: a particle cone at the craft that opens backwards along its flight
    /// path. Its strength eases toward the target the plug-in works out each frame, and it is
    /// placed by the plug-in's vapor offset sliders.
    /// </summary>
    internal class VaporCone
    {
        /// <summary>Particles per second at strength 1.</summary>
        private const float FullRate = 400f;
        /// <summary>How fast the strength follows its target, per second. About 0.6 s to get most of the way.</summary>
        private const float Ease = 4f;
        /// <summary>Below this strength, with a zero target, the cone stops emitting.</summary>
        private const float Off = 0.002f;
        /// <summary>Within this distance the camera sits inside the cone, which is faded so it doesn't white out the view.</summary>
        private const float InsideDistance = 8f;

        private readonly GameObject _object;
        private readonly ParticleSystem _particles;

        /// <summary>The strength now, easing toward the last target (0 = none, 1 = full).</summary>
        public float Current { get; private set; }

        /// <summary>True while the cone emits or still has particles alive.</summary>
        public bool Active => _particles != null && (_particles.isEmitting || _particles.particleCount > 0);

        public int ParticleCount => _particles != null ? _particles.particleCount : 0;

        public VaporCone(Transform parent)
        {
            _object = new GameObject("VaporCone");
            _object.transform.SetParent(parent, false);
            _particles = _object.AddComponent<ParticleSystem>();

            var main = _particles.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = 0.35f;
            main.startSpeed = 0f;
            main.startSize = 6f;
            main.maxParticles = 300;
            // Local space, so the cone rides with the craft instead of trailing behind it.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            var shape = _particles.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.radius = 3f;

            var emission = _particles.emission;
            emission.rateOverTime = 0f;

            var renderer = _object.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit"));
        }

        public void Update(AircraftScript craft, Vector3 velocity, float target, float mach, Vector3 cameraPos, float dt)
        {
            // The smoothing factor 1 - e^(-Ease·dt) does not depend on frame rate, and a zero step
            // (paused) holds the strength where it is.
            Current = Mathf.Lerp(Current, Mathf.Max(target, 0f), 1f - Mathf.Exp(-Ease * dt));
            if (target <= 0f && Current < Off) Current = 0f;

            Transform anchor = craft.MainCockpit.transform;
            Transform body = craft.transform;
            Vector3 position = anchor.position
                + body.forward * Plugin.OffsetForward()
                + body.up * Plugin.OffsetUp()
                + body.right * Plugin.OffsetRight();
            // The cone opens backwards along the flight path, or along the craft when it barely moves.
            Vector3 back = velocity.sqrMagnitude > 1f ? -velocity.normalized : -body.forward;
            _object.transform.SetPositionAndRotation(position, Quaternion.LookRotation(back, body.up));

            // Wide as a collar just below Mach 1, folding back into a narrower cone above it.
            var shape = _particles.shape;
            shape.angle = Mathf.Lerp(70f, 35f, Mathf.InverseLerp(0.9f, 1.15f, mach));

            float fade = Mathf.Max(0.35f, Mathf.Clamp01(Vector3.Distance(cameraPos, position) / InsideDistance));
            var main = _particles.main;
            main.startColor = new Color(1f, 1f, 1f, Mathf.Clamp01(Current) * 0.6f * fade);

            var emission = _particles.emission;
            emission.rateOverTime = FullRate * Current;
            // Emits while there is any strength; once stopped, the particles left fade out on their own.
            if (Current > 0f && !_particles.isEmitting) _particles.Play();
            else if (Current <= 0f && _particles.isEmitting) _particles.Stop();
        }

        public void Destroy()
        {
            if (_object != null) Object.Destroy(_object);
        }
    }
}
