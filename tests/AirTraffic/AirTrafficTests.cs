// 002 Air Traffic, part 1: one test a job that runs in the stand-in world so far.
using System.Linq;
using Assets.Scripts.Flight.AI;
using Xunit;

namespace Tests.AirTraffic
{
    public class AirTrafficTests
    {
        [Fact]
        public void Runways_load_from_the_start_locations_with_each_end_measured()
        {
            using var game = new TestGame();
            game.Do("scene flight", "craft Plane at 9000 900 3000 heading 90 speed 80", "run 8");
            string loaded = game.Log.Single(l => l.Contains("usable runway ends:"));
            Assert.Contains("Daland Airport 09(1000m)", loaded);
            Assert.Contains("Daland Airport 27(1000m)", loaded);
            Assert.Contains("Maywar Airport 03L(2684m)", loaded);
            Assert.Contains("Maywar Airport 03R(2922m)", loaded);
        }

        [Fact]
        public void Stock_ai_spawning_is_switched_off_while_traffic_runs_and_restored()
        {
            using var game = new TestGame();
            game.Do("scene flight", "craft Plane at 9000 900 3000 heading 90 speed 80", "run 8");
            Assert.True(AiManagerScript.Instance.DisableAiSpawning);
            game.Do("config jalteria.sp2.airtraffic Traffic Enabled false", "run 2");
            Assert.False(AiManagerScript.Instance.DisableAiSpawning);
        }
    }
}
