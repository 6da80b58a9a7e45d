// Stand-in for the game's environment interface (continued): fog and cloud cover, each 0 to 1.
namespace Assets.Scripts.Environment
{
    public partial interface IEnvironment
    {
        float Fogginess { get; }
        float CloudsCoverage { get; }
    }
}
