namespace WalkableCraft
{
    /// <summary>
    /// How the on-foot camera follows the craft the player stands on (Fixes/CameraFollowsCraft).
    /// </summary>
    internal enum CameraFollowMode
    {
        /// <summary>Turns, pitches and rolls with the craft.</summary>
        Full,
        /// <summary>Turns with the craft; the horizon stays level.</summary>
        YawOnly,
        /// <summary>The view stays fixed to the map.</summary>
        Off
    }
}
