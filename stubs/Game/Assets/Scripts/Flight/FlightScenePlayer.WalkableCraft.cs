// Stand-in for the game's flight-scene player (FlightScenePlayer), the members 001 Walkable Craft needs: the player's
// on-foot character (a Lightbug actor with its state controller, camera target and ragdoll limbs), hidden while the
// player sits in a craft, and standing up out of the craft.
using Assets.Scripts.Character;
using Assets.Scripts.Character.State;
using Assets.Scripts.Craft;
using Assets.Scripts.Craft.Parts.Modifiers;
using Assets.Scripts.Flight.Cameras;
using Lightbug.CharacterControllerPro.Core;
using UnityEngine;

namespace Assets.Scripts.Flight
{
    public partial class FlightScenePlayer
    {
        // Where a player who stands up comes out: through the hatch this far above the seat.
        const float HatchHeight = 0.55f;
        const int LimbCount = 10;

        public CharacterActor CharacterActor { get; private set; }
        public Transform AvatarCameraTarget { get; private set; }
        public SeatScript CurrentSeat => Aircraft != null && Aircraft.MainCockpit != null ? Aircraft.MainCockpit.GetComponent<SeatScript>() : null;
        public bool IsPrimaryLocal => FlightSceneScript.Instance != null && FlightSceneScript.Instance.LocalPlayer == this;

        private void Awake()
        {
            var go = new GameObject("Character");
            var body = go.AddComponent<Rigidbody>();
            body.constraints = RigidbodyConstraints.FreezeRotation;
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.height = 1.8f;
            capsule.radius = 0.3f;
            body.mass = go.AddComponent<CharacterBody>().Mass;
            CharacterActor = go.AddComponent<CharacterActor>();
            var limbs = new Rigidbody[LimbCount];
            for (int i = 0; i < LimbCount; i++)
            {
                var limb = new GameObject("Limb" + i);
                limb.transform.SetParent(go.transform, false);
                limbs[i] = limb.AddComponent<Rigidbody>();
                limbs[i].isKinematic = true;
                limbs[i].mass = CharacterActor.CharacterBody.Mass / LimbCount;
            }
            go.AddComponent<CharacterRagdoll>().Limbs = limbs;
            var target = new GameObject("CameraTarget");
            target.transform.SetParent(go.transform, false);
            target.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            AvatarCameraTarget = target.transform;
            var state = new GameObject("StateController");
            state.transform.SetParent(go.transform, false);
            state.AddComponent<CharacterStateController>().ExternalReference =
                CameraManagerScript.Instance != null ? CameraManagerScript.Instance.CameraTransform : null;
            BuildFigure(go);
        }

        // Stands up from the seat: out through the hatch, moving as the seat did.
        public void ExitAircraft()
        {
            AircraftScript craft = Aircraft;
            if (craft == null) return;
            Transform seat = craft.MainCockpit != null ? craft.MainCockpit.transform : craft.transform;
            Aircraft = null;
            Vector3 exit = seat.position + seat.up * HatchHeight;
            Rigidbody body = craft.GetComponent<Rigidbody>();
            PutCharacter(exit, Quaternion.Euler(0f, seat.eulerAngles.y, 0f), body != null ? body.GetPointVelocity(exit) : Vector3.zero);
        }

        internal void PutCharacter(Vector3 position, Quaternion rotation, Vector3 velocity)
        {
            CharacterActor.gameObject.SetActive(true);
            CharacterActor.transform.rotation = rotation;
            CharacterActor.Position = position;
            CharacterActor.Velocity = velocity;
            transform.SetPositionAndRotation(position, rotation);
        }

        // Seated, the character is hidden; on foot, the player is where its character is.
        void FollowCharacter()
        {
            if (CharacterActor == null) return;
            GameObject go = CharacterActor.gameObject;
            if (Aircraft != null) { if (go.activeSelf) go.SetActive(false); }
            else if (go.activeSelf) transform.SetPositionAndRotation(go.transform.position, go.transform.rotation);
        }
    }
}
