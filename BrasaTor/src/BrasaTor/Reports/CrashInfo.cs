using System;

namespace BrasaTor.Reports
{
    // One detected game crash, from the previous session's log (Player-prev.log):
    // where to find it and whether the offer notice for that one has been shown once already.
    internal sealed class CrashInfo
    {
        /// <summary>
        /// Example: a crash at 2026-07-25 18:15:04 with a 1234567-byte log gives
        /// "20260725-181504-1234567".
        /// </summary>
        public string Id;        // stable for a given crash (crash time + log size), for "already shown"
        public DateTime TimeUtc; // when the game crashed
        public string LogPath;   // the log copy to send (in the cache folder)
        public bool Offered;     // "A crash happened" notice shown for this one already

        /// <summary>
        /// Whole seconds only. CrashStore.Pending parses this exact format and
        /// ReportedAsEarlierCrash searches the log for it, so all three must change together.
        /// </summary>
        public string TimeText => TimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
    }
}
