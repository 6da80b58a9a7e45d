// Stand-in for the game root's settings, network and VR state (010 Performance).
using Assets.Scripts.Multiplayer;
using Assets.Scripts.Settings;

namespace Assets.Scripts
{
    public partial class Game
    {
        public GameSettings Settings { get; internal set; }
        public NetworkGameManager NetworkGameManager { get; } = new NetworkGameManager();
        public XRDeviceManager XRDeviceManager { get; } = new XRDeviceManager();
    }

    public class XRDeviceManager
    {
        public bool HmdActive { get; internal set; }
    }
}
