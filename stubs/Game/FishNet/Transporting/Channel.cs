// Stand-in for FishNet's Channel: how a message is delivered. The stand-in's loopback network loses nothing either way.
namespace FishNet.Transporting
{
    public enum Channel : byte { Reliable, Unreliable }
}
