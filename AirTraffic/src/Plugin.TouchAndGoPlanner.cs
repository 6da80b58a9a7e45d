/*
 * Plans successive touch-and-go laps. NextLap builds the next path from where the previous flyer
 * ended, retries with a growing offset until the runway end is free around the predicted
 * touchdown, reserves that window, and returns a new flyer starting from the previous flyer's
 * position, speed and heading. The caller fills in the fields before the first call.
 */
using UnityEngine;

namespace AirTraffic
{
    public partial class Plugin
    {
        private sealed partial class TouchAndGoPlanner
        {
            internal int laps;
            internal RunwayEnd origin;
            /// <summary>
            /// Arguments: start position, speed, runway remaining (floored at 200), extra distance
            /// for this attempt, and whether another lap follows.
            /// </summary>
            internal System.Func<Vector3, float, float, float, bool, FlightPath> makePath;
            internal Plugin plugin;
            internal AircraftProfile profile;
            internal Flight flight;

            // plans the next touch-and-go lap, or null once the laps are flown
            internal PathFlyer NextLap(PathFlyer prev, int legs)
            {
                // Stops once the requested laps are flown, or when the previous path was not a
                // touch-and-go.
                if (legs >= laps || !prev.Path.TouchAndGo)
                    return null;

                float runwayLeft = prev.Path.RunwayLeftAtEnd(origin);
                // Another lap is planned only if laps remain and more than 450 of runway is left.
                bool another = legs + 1 < laps && runwayLeft > 450f;
                FlightPath path = null;
                float now = Time.time;
                float seconds = 0f;
                // Up to four attempts, each adding 1500; if none finds the runway free, the last
                // path is used and still reserved.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    path = makePath(prev.Absolute, prev.Speed, Mathf.Max(runwayLeft, 200f), attempt * 1500f, another);
                    seconds = PathFlyer.SecondsBetween(path, 0f, path.TouchdownAt, prev.Speed);
                    // The window runs from 15 s before to 25 s after the predicted touchdown, and
                    // the same window is reserved below.
                    if (origin.IsFree(now + seconds - 15f, now + seconds + 25f, 20f))
                        break;
                }

                path.BuildTerrainFloor(plugin._runways, profile.TerrainClearance);
                origin.Reserve(now + seconds - 15f, now + seconds + 25f);
                flight.Laps = legs + 1;
                return new PathFlyer(path, prev.Speed, prev.Heading, prev.Absolute);
            }
        }
    }
}
