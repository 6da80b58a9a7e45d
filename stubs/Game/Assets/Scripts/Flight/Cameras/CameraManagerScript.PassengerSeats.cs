// Stand-in for the game's camera manager (CameraManagerScript), the member 005 Passenger Seats reaches by reflection: the
// cameras start anew for the player, viewing the craft given or, without one, the player's character.
using Assets.Scripts.Craft;

namespace Assets.Scripts.Flight.Cameras
{
    public partial class CameraManagerScript
    {
        // Stand-in state: the craft the cameras were last started on; null for the player's character.
        public AircraftScript ViewedCraft { get; private set; }

        private void ReinitializeCameras(FlightScenePlayer player, AircraftScript aircraft)
        {
            ViewedCraft = aircraft;
            Select(new OrbitCameraController());
        }
    }
}
