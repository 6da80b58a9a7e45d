// Stand-in for the game's flight-scene player (FlightScenePlayer), the members 005 Passenger Seats needs: the character's
// figure (its graphics with an animator and a step lerper, under the character), the avatar (the character's object;
// while it is off, the empty avatar marks the player's place), the network character, getting into a craft (the game's
// Enter/Exit Craft control gets out of the craft, or into the nearest one this machine simulates whose cockpit is
// within reach) and the player's unloading.
using System.Linq;
using Assets.Scripts.Character.Camera;
using Assets.Scripts.Craft;
using Assets.Scripts.Input;
using Assets.Scripts.Multiplayer;
using Lightbug.CharacterControllerPro.Core;
using UnityEngine;

namespace Assets.Scripts.Flight
{
    public partial class FlightScenePlayer
    {
        const float EnterReach = 5f;

        private GameObject _emptyAvatar;

        public Transform Graphics { get; private set; }
        public Animator CharacterAnimator { get; private set; }
        public GameObject Avatar => CharacterActor != null ? CharacterActor.gameObject : null;
        public bool IsUnloaded { get; private set; }
        // With no floating origin in the stand-in world, the frame position is the scene position.
        public Vector3 FramePosition => transform.position;

        public bool AvatarActive
        {
            get { return Avatar != null && Avatar.activeSelf; }
            set
            {
                if (Avatar == null) return;
                _emptyAvatar.transform.SetPositionAndRotation(Avatar.transform.position, Avatar.transform.rotation);
                _emptyAvatar.SetActive(!value);
                Avatar.SetActive(value);
            }
        }

        void BuildFigure(GameObject character)
        {
            var graphics = new GameObject("Graphics");
            graphics.transform.SetParent(character.transform, false);
            CharacterAnimator = graphics.AddComponent<Animator>();
            CharacterAnimator.runtimeAnimatorController =
                Game.Instance.ResourceLoader.Load<RuntimeAnimatorController>(ResourceLoader.StandingAnimation, true);
            graphics.AddComponent<CharacterStepLerper>();
            var body = new GameObject("Body");
            body.transform.SetParent(graphics.transform, false);
            body.AddComponent<SkinnedMeshRenderer>();
            Graphics = graphics.transform;
            character.AddComponent<CharacterCameraVantage>();
            gameObject.AddComponent<NetworkCharacterScript>();
            _emptyAvatar = new GameObject(name + " empty avatar");
            _emptyAvatar.SetActive(false);
        }

        public void EnterAircraft(AircraftScript craft)
        {
            if (craft == null || craft == Aircraft) return;
            Aircraft = craft;
            FollowCraft();
        }

        void EnterOrExitOnKey()
        {
            if (!IsPrimaryLocal || !GameInputs.Instance.EnterExitCraft.GetButtonUpIfEnabled()) return;
            if (Aircraft != null)
            {
                ExitAircraft();
                return;
            }
            Vector3 at = CharacterActor.Position;
            AircraftScript nearest = FindObjectsByType<AircraftScript>(FindObjectsSortMode.None)
                .Where(c => !c.RemoteAircraft && c.MainCockpit != null && Vector3.Distance(c.MainCockpit.transform.position, at) <= EnterReach)
                .OrderBy(c => Vector3.Distance(c.MainCockpit.transform.position, at)).FirstOrDefault();
            if (nearest != null) EnterAircraft(nearest);
        }

        private void OnDestroy()
        {
            IsUnloaded = true;
            if (_emptyAvatar != null) Destroy(_emptyAvatar);
            if (CharacterActor != null) Destroy(CharacterActor.gameObject);
        }
    }
}
