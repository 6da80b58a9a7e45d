namespace AirTraffic
{
    /// <summary>The engine sound an aircraft makes; 0 is none, the others in the order of EngineSounds' files.</summary>
    internal enum EngineSound
    {
        None = 0,
        Airliner,
        Bizjet,
        Turboprop,
        SmallProp,
        Helicopter,
        Blimp,
    }
}
