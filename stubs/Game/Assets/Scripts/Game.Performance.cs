// Stand-in for the game root's VR state (010 Performance).
namespace Assets.Scripts
{
    public partial class Game
    {
        public XRDeviceManager XRDeviceManager { get; } = new XRDeviceManager();
    }

    public class XRDeviceManager
    {
        public bool HmdActive { get; internal set; }
    }
}
