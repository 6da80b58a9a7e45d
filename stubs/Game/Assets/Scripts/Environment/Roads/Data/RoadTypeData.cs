// Stand-in for the game's road type data (Assets.Scripts.Environment.Roads.Data.RoadTypeData): a road type's id and
// the spacing of its cars (0 for roads without traffic).
namespace Assets.Scripts.Environment.Roads.Data
{
    public class RoadTypeData
    {
        public class RoadType
        {
            public string id;
            public float minDistanceBetweenCars;
        }
    }
}
