// Stand-in for the game's road traffic spawner (CarSpawnerScript), written from the parts' calls.
using UnityEngine;

namespace Assets.Scripts.Environment.Roads
{
    public partial class CarSpawnerScript : MonoBehaviour
    {
    }
}
