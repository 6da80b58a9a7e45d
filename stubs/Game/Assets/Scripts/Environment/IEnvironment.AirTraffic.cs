// Stand-in for the environment's cloud coverage: -1 clear sky to 1 overcast.
namespace Assets.Scripts.Environment
{
    public partial interface IEnvironment
    {
        float CloudsCoverage { get; }
    }
}
