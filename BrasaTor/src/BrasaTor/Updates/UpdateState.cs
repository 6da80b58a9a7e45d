using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BrasaTor.Updates
{
    // The update check's own memory: when the last check was, whether it worked, when the last
    // verified catalog was signed, which versions the player skipped, and when reminders may resume.
    // A small key=value file like the config.
    internal sealed class UpdateState
    {
        public long LastAttempt;                // when a check was last made (Unix seconds, UTC)
        public bool LastOk;                     // whether that check worked
        public long LastSigned;                 // "signedAt" of the last signature-checked catalog
        public long RemindAfter;                // earliest time nagging may resume after "Remind me later"
        public Dictionary<string, string> Skipped = new Dictionary<string, string>(StringComparer.Ordinal);  // game id -> skipped version text

        /// <summary>
        /// Never throws on a bad or missing file. Anything unreadable leaves the defaults in place:
        /// zeros, false and no skips.
        /// </summary>
        public static UpdateState Load(string path)
        {
            var state = new UpdateState();
            try
            {
                if (!File.Exists(path)) return state;
                foreach (string raw in File.ReadAllLines(path))
                {
                    int eq = raw.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = raw.Substring(0, eq).Trim(), value = raw.Substring(eq + 1).Trim();
                    long n;
                    // When parsing fails, n stays 0, so a garbled number reads as zero.
                    long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
                    switch (key)
                    {
                        case "lastAttempt": state.LastAttempt = n; break;
                        // Only the exact text "1" counts as true.
                        case "lastOk": state.LastOk = value == "1"; break;
                        case "lastSigned": state.LastSigned = n; break;
                        case "remindAfter": state.RemindAfter = n; break;
                        default:
                            // The length check drops a bare "skip." that has no game id. A
                            // repeated id keeps its last value.
                            if (key.StartsWith("skip.", StringComparison.Ordinal) && key.Length > 5)
                                state.Skipped[key.Substring(5)] = value;
                            break;
                    }
                }
            }
            catch (Exception) { }   // a damaged state file just rechecks sooner than wanted
            return state;
        }

        public void Save(string path)
        {
            var sb = new StringBuilder();
            sb.Append("# Valdaren Mod Menu update check (local only; delete to reset)\n");
            sb.Append("lastAttempt=" + LastAttempt.ToString(CultureInfo.InvariantCulture) + "\n");
            sb.Append("lastOk=" + (LastOk ? "1" : "0") + "\n");
            sb.Append("lastSigned=" + LastSigned.ToString(CultureInfo.InvariantCulture) + "\n");
            sb.Append("remindAfter=" + RemindAfter.ToString(CultureInfo.InvariantCulture) + "\n");
            // The ordinal sort keeps the skip lines in the same order from save to save.
            foreach (var kv in Skipped.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append("skip." + kv.Key + "=" + kv.Value + "\n");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            // File.Move won't replace an existing file here, so the old one is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Subtraction ignores DateTimeKind, so the argument must already be UTC. Fractional
        /// seconds are cut toward zero: 1970-01-01T00:00:01.9Z gives 1.
        /// </summary>
        public static long ToUnix(DateTime utc) => (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
    }
}
