// Stand-in for the game's parked vehicles (Assets.Scripts.Flight.WorldObjects.Vehicles.Land): a parked spot's list of
// vehicle prefabs, and a vehicle's info with its random paint, read by name.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land
{
    public class VehicleListData : ScriptableObject
    {
        public VehicleInfo[] vehicles = new VehicleInfo[0];

        public class VehicleInfo
        {
            public GameObject prefab;
        }
    }

    public partial class ParkedCarScript : MonoBehaviour
    {
        private VehicleListData _vehicleListData;
    }

    public partial class VehicleInfoScript : MonoBehaviour
    {
        private VariableMaterial[] _variableMaterials = new VariableMaterial[0];

        public class VariableMaterial
        {
            public Material Material;
            public Color[] Colors;
        }
    }
}
