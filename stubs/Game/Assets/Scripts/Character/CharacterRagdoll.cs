// Stand-in for the game's character ragdoll (Assets.Scripts.Character), written from what 001's ragdoll fixes act on: a
// hard contact knocks the character down for a while, its limbs turning into loose bodies; an explosion pushes the
// standing character as one body, or each limb of a knocked-down one (every limb getting the whole blast).
using Lightbug.CharacterControllerPro.Core;
using UnityEngine;

namespace Assets.Scripts.Character
{
    public class CharacterRagdoll : MonoBehaviour
    {
        public const float KnockDownSpeed = 6f, DownTime = 3f;

        float _upAt;

        public bool IsKnockedDown { get; private set; }
        public Rigidbody[] Limbs { get; internal set; } = new Rigidbody[0];

        private void OnCollisionEnter(Collision collision)
        {
            if (!IsKnockedDown && collision.relativeVelocity.magnitude >= KnockDownSpeed) KnockDown();
        }

        private void Update()
        {
            if (IsKnockedDown && Time.time >= _upAt) GetUp();
        }

        void KnockDown()
        {
            IsKnockedDown = true;
            _upAt = Time.time + DownTime;
            Vector3 velocity = GetComponent<Rigidbody>().linearVelocity;
            foreach (Rigidbody limb in Limbs)
            {
                limb.isKinematic = false;
                limb.linearVelocity = velocity;
            }
        }

        void GetUp()
        {
            IsKnockedDown = false;
            foreach (Rigidbody limb in Limbs)
            {
                limb.isKinematic = true;
                limb.transform.localPosition = Vector3.zero;
            }
        }

        // An explosion of the given impulse (N s) at a point, falling off to nothing at its radius.
        public void Blast(Vector3 at, float impulse, float radius)
        {
            Vector3 offset = transform.position + Vector3.up - at;
            float distance = offset.magnitude;
            if (distance >= radius) return;
            Vector3 push = (distance > 1e-3f ? offset / distance : Vector3.up) * (impulse * (1f - distance / radius));
            if (!IsKnockedDown)
            {
                GetComponent<Rigidbody>().AddForce(push / GetComponent<CharacterBody>().Mass, ForceMode.VelocityChange);
                return;
            }
            foreach (Rigidbody limb in Limbs) PushLimb(limb, push);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void PushLimb(Rigidbody limb, Vector3 impulse)
        {
            limb.AddForce(impulse, ForceMode.Impulse);
        }
    }
}
