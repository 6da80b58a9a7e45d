// Stand-in for the game's seat modifier (Assets.Scripts.Craft.Parts.Modifiers.SeatScript), written from the parts'
// calls: a seat on a craft part.
using UnityEngine;

namespace Assets.Scripts.Craft.Parts.Modifiers
{
    public partial class SeatScript : MonoBehaviour
    {
        public PartScript PartScript => GetComponent<PartScript>();
    }
}
