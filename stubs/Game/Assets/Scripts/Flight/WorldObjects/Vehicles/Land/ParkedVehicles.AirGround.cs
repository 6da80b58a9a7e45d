// Stand-in for the game's parked vehicles (continued): a parked spot puts one vehicle of its list out when it starts,
// and the game's prefabs are given their list and their paints.
using UnityEngine;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land
{
    public partial class ParkedCarScript
    {
        internal void Setup(VehicleListData list) { _vehicleListData = list; }

        void Start()
        {
            var vehicles = _vehicleListData?.vehicles;
            if (vehicles == null || vehicles.Length == 0) return;
            var prefab = vehicles[Random.Range(0, vehicles.Length)].prefab;
            if (prefab != null) Instantiate(prefab, transform, false);
        }
    }

    public partial class VehicleInfoScript
    {
        internal void Setup(params VariableMaterial[] materials) { _variableMaterials = materials; }
    }
}
