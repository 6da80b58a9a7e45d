// Stand-in for what 009 reads off the flight scene (Assets.Scripts.Flight): the in-flight designer's state, the flight
// UI, the players in the flight and their names, and the start locations.
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Scripts.Flight.StartLocations;
using Assets.Scripts.Flight.UI;
using Assets.Scripts.Multiplayer;
using UnityEngine;

namespace Assets.Scripts.Flight
{
    public partial class FlightSceneScript
    {
        public InFlightDesignerScene Designer { get; } = new InFlightDesignerScene();
        public FlightUIScript FlightUI => GetComponent<FlightUIScript>();
        public StartLocationManager StartLocationManager { get; } = new StartLocationManager();

        // The local player first, then the others in the order they joined.
        public IReadOnlyList<FlightScenePlayer> AllPlayers
            => FindObjectsByType<FlightScenePlayer>(FindObjectsSortMode.None).OrderBy(p => p != LocalPlayer).ToList();
    }

    public partial class FlightScenePlayer
    {
        public string Name { get; internal set; } = "Player";
    }

    // The designer opened from the flight: showing it and hiding it raise VisibilityChanged.
    public class InFlightDesignerScene
    {
        public bool Active { get; private set; }
        public event EventHandler VisibilityChanged;

        public void SetActive(bool active)
        {
            if (active == Active) return;
            Active = active;
            VisibilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Assets.Scripts.Flight.StartLocations
{
    public class StartLocationManager
    {
        public List<StartLocationData> Locations { get; } = new List<StartLocationData>();
    }
}

namespace Jundroo.SocialPlatforms
{
    // The game's social platform; the stand-in runs without one.
    public static class SocialExt
    {
        public static object Active => null;
    }
}
