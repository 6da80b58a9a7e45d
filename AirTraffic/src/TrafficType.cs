namespace AirTraffic
{
    /// <summary>The kind of aircraft a flight is, which picks its profile, models and the runways it can use.</summary>
    internal enum TrafficType
    {
        Airliner,
        Bizjet,
        Turboprop,
        GeneralAviation,
        Helicopter,
        Military,
        Regional,
    }
}
