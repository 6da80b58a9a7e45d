// Stand-in for the game's environment (Assets.Scripts.Environment.IEnvironment): the time of day in hours and the
// weather value (0 clear, below 0 rain, 1 to 2 storm and more) of the flight scene.
namespace Assets.Scripts.Environment
{
    public interface IEnvironment
    {
        float TimeOfDay { get; }
        float WeatherValue { get; }
    }
}
