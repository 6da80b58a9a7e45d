// Stand-in for the game's input switching (Assets.Scripts.Input.InputWrapper), written from the parts' calls: which
// controls the player's input drives, the craft's or the character's. The craft's controls take the mouse: the cursor is
// locked and hidden.
using UnityEngine;

namespace Assets.Scripts.Input
{
    public static class InputWrapper
    {
        // Stand-in state: true while the craft's controls are in use.
        public static bool CraftControls { get; private set; }

        public static void UseCraftControls()
        {
            CraftControls = true;
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        public static void UseCharacterControls() { CraftControls = false; }
    }
}
