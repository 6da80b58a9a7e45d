// Stand-in for the character controller's step lerper (CharacterStepLerper), written from the parts' calls: on the
// figure's graphics it smooths the steps the character climbs; nothing is drawn here, so it has no work.
using UnityEngine;

namespace Lightbug.CharacterControllerPro.Core
{
    public class CharacterStepLerper : MonoBehaviour { }
}
