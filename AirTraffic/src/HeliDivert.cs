/*
 * Groups a FlightPath track with two float values; it contains no logic.
 */
namespace AirTraffic
{
    internal sealed class HeliDivert
    {
        public FlightPath Track;
        public float EndSurface;
        public float CruiseY;
    }
}
