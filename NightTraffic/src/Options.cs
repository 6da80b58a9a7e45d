namespace NightTraffic
{
    /// <summary>Street lamp colour: sodium orange, LED white, or some roads of each.</summary>
    public enum LampColour
    {
        Sodium,
        LED,
        Mixed,
    }

    /// <summary>When the landmarks' red obstruction lights burn.</summary>
    public enum ObstructionMode
    {
        Off,
        Night,
        Always,
    }
}
