// Stand-in for the game's flight scene (FlightSceneScript, FlightScenePlayer): its cameras, its UI and its players.
using System.Collections.Generic;
using Assets.Scripts.Flight.Cameras;
using Assets.Scripts.Flight.UI;
using Assets.Scripts.Multiplayer;
using UnityEngine;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        public CameraManagerScript CameraScript => CameraManagerScript.Instance;
    }

    public partial class FlightScenePlayer
    {
        public NetworkPlayerScript NetworkPlayer { get; internal set; }
        // With no floating origin in the stand-in world, the global position is the scene position.
        public Vector3 GlobalPosition => transform.position;
    }
}
