// Stand-in for the Lightbug character controller's actor (Lightbug.CharacterControllerPro.Core: CharacterActor,
// RigidbodyComponent, CharacterBody), written from the parts' calls: a capsule on a dynamic rigidbody, feet at its
// pivot, that probes its ground each physics step and stands still on stable ground (no walking input here). Its FixedUpdate runs PreSimulationUpdate (raising OnPreSimulation)
// before the engine's step and PostSimulationUpdate (raising OnPostSimulation) after it. The ground-velocity fields keep
// what they are set to; the stand-in follows no moving ground by itself.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Lightbug.CharacterControllerPro.Core
{
    public class CharacterBody : MonoBehaviour
    {
        public float Mass { get; internal set; } = 80f;
    }

    // The actor's view of its rigidbody.
    public class RigidbodyComponent
    {
        readonly Rigidbody _body;

        internal RigidbodyComponent(Rigidbody body) { _body = body; }

        public Vector3 Velocity { get { return _body.linearVelocity; } set { _body.linearVelocity = value; } }
        public float LinearDrag { get { return _body.linearDamping; } set { _body.linearDamping = value; } }
        public float Mass => _body.mass;
    }

    public partial class CharacterActor : MonoBehaviour
    {
        const float ProbeHeight = 0.5f, GroundDistance = 0.01f, SlopeLimit = 60f;
        // The mass a character that may not push counts with in contacts: what it touches isn't moved.
        const float NoPushMass = 0.001f;

        public bool canPushDynamicRigidbodies = true;
        public bool applyWeightToGround = true;
        public bool supportDynamicGround = true;
        public LayerMask dynamicGroundLayerMask = -1;
        public float maxGroundVelocityChange = 30f;
        public float inheritedGroundPlanarVelocityMultiplier = 1f;
        public float inheritedGroundVerticalVelocityMultiplier = 1f;

        public event Action<float> OnPreSimulation;
        public event Action<float> OnPostSimulation;

        Rigidbody _body;

        public RigidbodyComponent RigidbodyComponent { get; private set; }
        public CharacterBody CharacterBody { get; private set; }
        public bool IsGrounded { get; private set; }
        public bool IsStable { get; private set; }
        public GameObject GroundObject { get; private set; }
        public Rigidbody GroundRigidbody3D { get; private set; }

        public Vector3 Position
        {
            get { return _body.position; }
            set { _body.position = value; _body.WakeUp(); }
        }
        public Vector3 Velocity { get { return RigidbodyComponent.Velocity; } set { RigidbodyComponent.Velocity = value; } }

        private void Awake()
        {
            _body = GetComponent<Rigidbody>();
            RigidbodyComponent = new RigidbodyComponent(_body);
            CharacterBody = GetComponent<CharacterBody>();
        }

        private void OnEnable() { StartCoroutine(AfterSteps()); }

        private void FixedUpdate() { PreSimulationUpdate(Time.fixedDeltaTime); }

        IEnumerator AfterSteps()
        {
            while (true)
            {
                yield return new WaitForFixedUpdate();
                PostSimulationUpdate(Time.fixedDeltaTime);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void PreSimulationUpdate(float dt)
        {
            ProbeGround();
            // A stable character moves as its walking input asks, relative to its ground: with no input, it stands.
            if (IsStable) Velocity = Vector3.zero;
            _body.mass = canPushDynamicRigidbodies ? CharacterBody.Mass : NoPushMass;
            if (applyWeightToGround && IsStable && GroundRigidbody3D != null && !GroundRigidbody3D.isKinematic)
                GroundRigidbody3D.AddForce(Physics.gravity * CharacterBody.Mass);
            OnPreSimulation?.Invoke(dt);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void PostSimulationUpdate(float dt)
        {
            OnPostSimulation?.Invoke(dt);
        }

        // The nearest solid surface under the feet, looked for from a little above them.
        void ProbeGround()
        {
            Vector3 up = transform.up;
            RaycastHit ground = default;
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(_body.position + up * ProbeHeight, -up, ProbeHeight + GroundDistance,
                         Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (hit.rigidbody != _body && (!found || hit.distance < ground.distance)) { ground = hit; found = true; }
            IsGrounded = found;
            IsStable = found && Vector3.Dot(ground.normal, up) >= Mathf.Cos(SlopeLimit * Mathf.Deg2Rad);
            GroundObject = found ? ground.collider.gameObject : null;
            GroundRigidbody3D = found ? ground.rigidbody : null;
        }
    }
}
