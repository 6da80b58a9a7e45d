// Stand-in for the game's flight-scene client RPC types (Assets.Scripts.Multiplayer.FlightSceneClientRpcType): a message
// type is a byte on the wire; the game's own values aren't needed here.
namespace Assets.Scripts.Multiplayer
{
    public enum FlightSceneClientRpcType : byte { }
}
