// Stand-in for the game's character state controller (Assets.Scripts.Character.State), written from the parts' calls:
// it holds the transform the character's movement input is taken relative to (by default the view's camera).
using Lightbug.CharacterControllerPro.Core;
using UnityEngine;

namespace Assets.Scripts.Character.State
{
    public class CharacterStateController : MonoBehaviour
    {
        public CharacterActor CharacterActor => GetComponentInParent<CharacterActor>();
        public Transform ExternalReference { get; set; }
    }
}
