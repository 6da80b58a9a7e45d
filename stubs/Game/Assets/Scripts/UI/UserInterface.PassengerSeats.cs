// Stand-in for the game's user interface (Assets.Scripts.UI.UserInterface), the member 005 Passenger Seats reads: keys
// reach the game unless a dialog is shown.
namespace Assets.Scripts.UI
{
    public partial class UserInterface
    {
        public bool AllowKeyboardInputs => !AnyDialogsOpen;
    }
}
