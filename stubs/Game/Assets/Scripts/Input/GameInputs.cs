// Stand-in for the game's input actions (Assets.Scripts.Input.GameInputs), written from the parts' calls: Enter/Exit
// Craft on the F key. A button is enabled while the game isn't paused.
using Assets.Scripts.Flight;
using UnityEngine.InputSystem;

namespace Assets.Scripts.Input
{
    public class GameInputs
    {
        public static GameInputs Instance { get; } = new GameInputs();

        public GameInputButton EnterExitCraft { get; } = new GameInputButton(Key.F);
    }

    public class GameInputButton
    {
        readonly Key _key;

        internal GameInputButton(Key key) { _key = key; }

        // True in the frame the button is let go.
        public bool GetButtonUpIfEnabled() => !PauseManager.Paused && Keyboard.current[_key].wasReleasedThisFrame;
    }
}
