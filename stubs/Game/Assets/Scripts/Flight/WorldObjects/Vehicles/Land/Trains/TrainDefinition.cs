// Stand-in for the game's train definition (TrainDefinition): the cars a train is made of.
using System.Collections.Generic;

namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains
{
    public class TrainDefinition
    {
        public List<string> TrainCars { get; } = new List<string>();
    }
}
