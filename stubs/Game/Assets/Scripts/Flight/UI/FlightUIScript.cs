// Stand-in for the game's flight UI: whether it is shown, and the in-flight menu, built once when the flight starts
// and shown while the flight is paused (Escape).
using Assets.Scripts.Flight.UI.Panels;
using UnityEngine;

namespace Assets.Scripts.Flight.UI
{
    public class FlightUIScript : MonoBehaviour
    {
        MenuPanelScript _menu;

        public bool Visible { get; set; } = true;

        void Start()
        {
            _menu = Game.Instance.UserInterface.CreateDialog<MenuPanelScript>(MenuPanelScript.LayoutPath);
            _menu.Widget.Visible = PauseManager.Paused;
        }

        void Update()
        {
            if (_menu != null && _menu.Widget.Visible != PauseManager.Paused) _menu.Widget.Visible = PauseManager.Paused;
        }
    }
}
