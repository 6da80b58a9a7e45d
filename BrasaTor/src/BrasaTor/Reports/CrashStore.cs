using System;
using System.Collections.Generic;

namespace BrasaTor.Reports
{
    // Where the crash copies and the offer flag stay between launches. crash.log is a copy of
    // Player-prev.log the moment that crash was first seen: the game replaces Player-prev.log at
    // every launch, so a later launch would otherwise have overwritten it with a clean session.
    internal sealed class CrashStore
    {
        private readonly string _dir;
        public CrashStore(string dir) { _dir = dir; }

        private string LogCopy => System.IO.Path.Combine(_dir, "crash.log");
        private string StateFile => System.IO.Path.Combine(_dir, "crash.txt");

        // Remembers the detected crash (copying its log, once) and returns the pending crash (or
        // null). 'detected' is null on every launch that isn't the one right after a crash.
        public CrashInfo Record(CrashInfo detected, DateTime nowUtc)
        {
            // A null here records nothing new. Only the stored record is consulted.
            if (detected != null)
            {
                string knownId;
                var state = ReadState();
                // Seeing the same crash again (same Id) keeps its first copy and its offered and
                // sent flags.
                bool alreadyKnown = state.TryGetValue("id", out knownId) && knownId == detected.Id;
                if (!alreadyKnown)
                {
                    System.IO.Directory.CreateDirectory(_dir);
                    // If the copy throws, the state isn't written and the exception reaches the
                    // caller.
                    using (var src = new System.IO.FileStream(detected.LogPath, System.IO.FileMode.Open,
                               System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite | System.IO.FileShare.Delete))
                    using (var dst = new System.IO.FileStream(LogCopy, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                        src.CopyTo(dst);
                    // A new crash replaces the whole record, which resets offered and sent.
                    WriteState(new Dictionary<string, string>
                    {
                        ["id"] = detected.Id, ["time"] = detected.TimeText, ["offered"] = "false", ["sent"] = "false"
                    });
                }
            }
            return Pending(nowUtc);
        }

        // The remembered crash while it is still unsent, fresh and its copy still on disk
        public CrashInfo Pending(DateTime nowUtc)
        {
            var state = ReadState();
            string id;
            // No record, already sent, or copy gone all mean there is nothing to offer.
            if (!state.TryGetValue("id", out id) || Get(state, "sent") == "true" || !System.IO.File.Exists(LogCopy))
                return null;
            DateTime when;
            // A time that won't parse counts as too old, so its copy is deleted too.
            if (!DateTime.TryParseExact(Get(state, "time"), "yyyy-MM-dd'T'HH:mm:ss'Z'",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out when)
                || nowUtc - when > CrashDetector.MaxAge)
            {
                DeleteCopy();   // too old to offer
                return null;
            }
            return new CrashInfo { Id = id, TimeUtc = DateTime.SpecifyKind(when, DateTimeKind.Utc), LogPath = LogCopy, Offered = Get(state, "offered") == "true" };
        }

        public void MarkOffered(string id) => Set(id, "offered", "true");
        /// <summary>
        /// The copy is deleted only when the id matched.
        /// </summary>
        public void MarkSent(string id) { if (Set(id, "sent", "true")) DeleteCopy(); }

        private bool Set(string id, string key, string value)
        {
            var state = ReadState();
            string knownId;
            // Writes only when the id still matches, so an answer about an older crash can't mark
            // a newer one.
            if (!state.TryGetValue("id", out knownId) || knownId != id) return false;
            state[key] = value;
            WriteState(state);
            return true;
        }

        private void DeleteCopy()
        {
            try { if (System.IO.File.Exists(LogCopy)) System.IO.File.Delete(LogCopy); }
            catch (System.IO.IOException) { /* best-effort */ }
        }

        private static string Get(Dictionary<string, string> state, string key)
        {
            string v;
            return state.TryGetValue(key, out v) ? v : null;
        }

        private Dictionary<string, string> ReadState()
        {
            var state = new Dictionary<string, string>();
            try
            {
                if (!System.IO.File.Exists(StateFile)) return state;
                foreach (string raw in System.IO.File.ReadAllLines(StateFile))
                {
                    int eq = raw.IndexOf('=');
                    // Lines without '=', or starting with it, are skipped. A repeated key keeps
                    // its last value.
                    if (eq > 0) state[raw.Substring(0, eq).Trim()] = raw.Substring(eq + 1).Trim();
                }
            }
            catch (System.IO.IOException) { /* best-effort: treated as nothing recorded */ }
            return state;
        }

        private void WriteState(Dictionary<string, string> state)
        {
            System.IO.Directory.CreateDirectory(_dir);
            // The whole file is rewritten each time.
            System.IO.File.WriteAllLines(StateFile, System.Linq.Enumerable.Select(state, kv => kv.Key + "=" + kv.Value));
        }
    }
}
