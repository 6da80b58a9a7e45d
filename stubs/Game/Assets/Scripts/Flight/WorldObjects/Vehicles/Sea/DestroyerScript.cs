// Stand-in for the game's destroyer (DestroyerScript): marks a hull as a destroyer.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Sea
{
    public partial class DestroyerScript : MonoBehaviour { }
}
