// Stand-in for the game's environment interface (Assets.Scripts.Environment.IEnvironment): the time of day in hours,
// the weather value (0 clear, below 0 rain, 1 to 2 storm) and the cloud layer's heights above sea level.
namespace Assets.Scripts.Environment
{
    public partial interface IEnvironment
    {
        float TimeOfDay { get; }
        float WeatherValue { get; }
        float CloudBottomHeight { get; }
        float CloudTopHeight { get; }
    }
}
