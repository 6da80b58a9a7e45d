namespace AirTraffic
{
    /// <summary>One player's share of a runway window: how they use the runway, whether it comes from a planned
    /// route, and their distance and speed towards it.</summary>
    internal struct WindowPart
    {
        public KeepMode Mode;
        public bool Route;
        public float Distance;
        public float Speed;
    }
}
