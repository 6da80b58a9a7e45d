namespace BrasaTor.Updates
{
    /// <summary>Where the update check stands, for the panel's update line.</summary>
    public enum UpdateStatus
    {
        NotChecked,
        Checking,
        UpToDate,
        UpdateAvailable,
        CouldNotCheck,
        Off,
    }
}
