// Stand-in for the game's environment interface (continued): the sun's (or by night the moon's) directional light.
namespace Assets.Scripts.Environment
{
    public partial interface IEnvironment
    {
        UnityEngine.Light Light { get; }
    }
}
