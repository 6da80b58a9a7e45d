// Stand-in for the game's flight UI: it shows one message at a time for the time it was given.
using UnityEngine;

namespace Assets.Scripts.Flight.UI
{
    public class FlightUIScript : MonoBehaviour
    {
        string _text;
        float _hideAt;

        // The message on screen, or null once its time is up.
        public string Message => Time.unscaledTime < _hideAt ? _text : null;

        public void ShowMessage(string message, float duration, bool important)
        {
            _text = message;
            _hideAt = Time.unscaledTime + duration;
        }
    }
}
