namespace AirTraffic
{
    /// <summary>Why a runway is kept clear for a player: not at all, on approach, on the runway or climbing out.</summary>
    internal enum KeepMode
    {
        None = 0,
        Approach,
        OnRunway,
        ClimbOut,
    }
}
