// Stand-in for the game's character camera vantage (Assets.Scripts.Character.Camera.CharacterCameraVantage), written from
// the parts' calls: on the character, the point the on-foot cameras look from; the stand-in cameras use the camera target.
using UnityEngine;

namespace Assets.Scripts.Character.Camera
{
    public class CharacterCameraVantage : MonoBehaviour { }
}
