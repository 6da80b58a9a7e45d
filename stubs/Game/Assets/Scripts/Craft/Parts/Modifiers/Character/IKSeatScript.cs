// Stand-in for the game's seat pose modifier (Assets.Scripts.Craft.Parts.Modifiers.Character.IKSeatScript), written from
// the parts' calls: it holds a figure's limbs in the seat's pose until released; nothing is drawn.
using UnityEngine;

namespace Assets.Scripts.Craft.Parts.Modifiers.Character
{
    public class IKSeatScript : PartModifierScript
    {
        // The figure held in the pose; null when none is.
        public Transform Posed { get; private set; }

        public void StartPose(Transform figure) { Posed = figure; }

        public void ReleasePose() { Posed = null; }
    }
}
