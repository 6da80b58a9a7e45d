// Stand-in for the game's flight UI: whether it is shown, one message at a time for the time it was given, and the
// in-flight menu, built once when the flight starts and shown while the flight is paused (Escape).
using Assets.Scripts.Flight.UI.Panels;
using UnityEngine;

namespace Assets.Scripts.Flight.UI
{
    public class FlightUIScript : MonoBehaviour
    {
        MenuPanelScript _menu;
        string _text;
        float _hideAt;

        // The message on screen, or null once its time is up.
        public string Message => Time.unscaledTime < _hideAt ? _text : null;

        public void ShowMessage(string message, float duration, bool important)
        {
            _text = message;
            _hideAt = Time.unscaledTime + duration;
        }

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
