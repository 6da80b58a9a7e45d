// Stand-in for FishNet's NetworkBehaviour.IsServerStarted: the stand-in game hosts its own flight scene.
namespace FishNet.Object
{
    public abstract partial class NetworkBehaviour
    {
        public bool IsServerStarted { get; internal set; } = true;
    }
}
