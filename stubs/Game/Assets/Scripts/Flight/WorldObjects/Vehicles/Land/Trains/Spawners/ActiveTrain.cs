// Stand-in for the game's record of one train a server spawner runs (the element type of
// TrainSpawnerServerScript._trains): where on the track it is (0..1 of the track's length) and when that was set, its
// speed in track lengths a second, its train script while loaded near the viewer, its definition, and whether it is
// still waiting to be sent out.
namespace Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains.Spawners
{
    public class ActiveTrain
    {
        public double TrackPosition { get; internal set; }
        public double TrackPositionUpdateTime { get; internal set; }
        public double TrackVelocity { get; internal set; }
        public TrainScript TrainScript { get; internal set; }
        public TrainDefinition TrainDefinition { get; internal set; }
        public bool SpawnPending { get; internal set; }
    }
}
