using System;
using System.Globalization;
using System.IO;

namespace BrasaTor.Reports
{
    // Finds the previous session's crash from its log (Player-prev.log): a BepInEx log whose
    // end holds a crash-handler marker, or a Crash_ folder from the same moment.
    internal static class CrashDetector
    {
        // Only crashes this recent are offered.
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

        /// <summary>
        /// At most 256 000 bytes from the end and 128 000 from the start are read. A log shorter
        /// than the tail size is read whole, overlapping the head.
        /// </summary>
        private const int TailBytes = 256_000;
        private const int HeadBytes = 128_000;

        // Checks the previous session's log: its head for the BepInEx header, then its tail for a
        // crash marker, else a Crash_ folder from the same moment (a crash that took the log with it).
        public static CrashInfo Detect(string prevLogPath, string crashesDir, DateTime nowUtc)
        {
            if (string.IsNullOrEmpty(prevLogPath) || !File.Exists(prevLogPath)) return null;
            var info = new FileInfo(prevLogPath);
            string head = ReadBytes(prevLogPath, 0, HeadBytes);
            // Checked first, so a log without the BepInEx header is never reported.
            if (head.IndexOf("BepInEx]", StringComparison.Ordinal) < 0) return null;   // not a BepInEx log
            string tail = ReadBytes(prevLogPath, Math.Max(0, info.Length - TailBytes), TailBytes);
            bool marker = HasCrashMarker(tail);
            DateTime logTime = info.LastWriteTimeUtc;
            // Earlier-crash lines are searched only in head + tail. Text between the two parts
            // isn't seen.
            DateTime? folderTime = CrashFolderTime(crashesDir, logTime, head + tail);
            if (!marker && folderTime == null) return null;                           // a clean session
            // Both the age limit below and the Id use this time.
            DateTime when = folderTime ?? logTime;
            if (nowUtc - when > MaxAge) return null;
            return new CrashInfo
            {
                Id = when.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" + info.Length.ToString(CultureInfo.InvariantCulture),
                TimeUtc = when,
                LogPath = prevLogPath,
            };
        }

        // A crash-handler marker line ("Crash!!!" / "A crash has been intercepted...", as its own
        // line, not mid-sentence).
        public static bool HasCrashMarker(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            // Trim also strips the '\r' of CRLF lines, so the exact comparison works with either
            // line ending.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line == ReportBuilder.CrashStart || line.StartsWith(ReportBuilder.CrashIntercepted, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // The Crash_<date>_<time> folder that belongs to this log: the one whose time is closest to
        // the log's last write, within a few minutes, and that the log has not already referenced as
        // an earlier crash ('The game crashed last time (...)' in the log).
        public static DateTime? CrashFolderTime(string crashesDir, DateTime logWriteUtc, string log = null)
        {
            try
            {
                if (string.IsNullOrEmpty(crashesDir) || !Directory.Exists(crashesDir)) return null;
                DateTime? best = null;
                foreach (string dir in Directory.GetDirectories(crashesDir, "Crash_*"))
                {
                    DateTime? t = ParseCrashFolder(Path.GetFileName(dir));
                    if (t == null || ReportedAsEarlierCrash(log, t.Value)) continue;
                    double minutes = (t.Value - logWriteUtc).TotalMinutes;
                    // The window runs from 3 minutes before to 10 minutes after the log's last
                    // write. For a log written at 18:15, folders from 18:12 to 18:25 qualify.
                    if (minutes < -3 || minutes > 10) continue;
                    if (best == null || Math.Abs((t.Value - logWriteUtc).Ticks) < Math.Abs((best.Value - logWriteUtc).Ticks))
                        best = t;
                }
                return best;
            }
            catch (Exception) { return null; }   // a folder vanished mid-scan, say, just fall back to the log's time
        }

        // True when the previous session's log already names this crash folder as an earlier one
        // (the 'The game crashed last time (…)' line).
        public static bool ReportedAsEarlierCrash(string log, DateTime crashUtc)
        {
            // The match uses CrashInfo.TimeText, which has whole seconds, so any milliseconds in
            // the folder time keep it from matching.
            return !string.IsNullOrEmpty(log) && log.IndexOf(
                "The game crashed last time (" + new CrashInfo { TimeUtc = crashUtc }.TimeText + ")", StringComparison.Ordinal) >= 0;
        }

        // "Crash_2026-07-25_181504_579" -> 2026-07-25T18:15:04.579Z (UTC)
        public static DateTime? ParseCrashFolder(string name)
        {
            if (name == null || !name.StartsWith("Crash_", StringComparison.Ordinal) || name.Length < "Crash_yyyy-MM-dd_HHmmss".Length) return null;
            string stamp = name.Substring("Crash_".Length, "yyyy-MM-dd_HHmmss".Length);
            DateTime t;
            // The stamp is read as UTC and stays UTC.
            if (!DateTime.TryParseExact(stamp, "yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
                return null;
            string rest = name.Substring("Crash_".Length + stamp.Length);           // "" or "_579" (milliseconds)
            int ms;
            if (rest.Length >= 3 && int.TryParse(rest.Substring(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out ms))
                t = t.AddMilliseconds(ms);
            return DateTime.SpecifyKind(t, DateTimeKind.Utc);
        }

        private static string ReadBytes(string path, long offset, int count)
        {
            // Sharing ReadWrite and Delete lets this read a log that another process still holds
            // open.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // An empty file or an offset at or past the end yields "".
                if (offset >= fs.Length) return "";
                fs.Seek(offset, SeekOrigin.Begin);
                var buf = new byte[(int)Math.Min(count, fs.Length - offset)];
                int read = 0;
                // Read may return fewer bytes than asked, so this loops until the buffer is full
                // or the file ends.
                while (read < buf.Length)
                {
                    int n = fs.Read(buf, read, buf.Length - read);
                    if (n <= 0) break;
                    read += n;
                }
                return System.Text.Encoding.UTF8.GetString(buf, 0, read);   // replacement chars never form the ASCII we look for
            }
        }
    }
}
