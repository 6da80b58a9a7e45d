namespace AirTraffic
{
    /// <summary>The stage a flyer is in, from the stand to the end of its flight.</summary>
    internal enum PuppetPhase
    {
        Parked,
        Taxi,
        TakeoffRoll,
        Climb,
        Cruise,
        Approach,
        Rollout,
        Done,
    }
}
